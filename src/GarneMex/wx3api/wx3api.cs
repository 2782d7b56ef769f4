namespace GarneMex.wx3api {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="wsBinding", Namespace="urn:ws")]
    public class wsService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public wsService() {
            this.Url = "http://192.168.1.227/api/ws/ws_sha1.php";
        }

        public wsService(string url) {
            this.Url = url;
        }

        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string activate_device_profile(string extension, string device_profile_id) {
            object[] results = this.Invoke("activate_device_profile", new object[] {
                        extension,
                        device_profile_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginactivate_device_profile(string extension, string device_profile_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("activate_device_profile", new object[] {
                        extension,
                        device_profile_id}, callback, asyncState);
        }
        
        public string Endactivate_device_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string add_calendar_event(string @event) {
            object[] results = this.Invoke("add_calendar_event", new object[] {
                        @event});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginadd_calendar_event(string @event, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("add_calendar_event", new object[] {
                        @event}, callback, asyncState);
        }
        
        public string Endadd_calendar_event(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string add_callback_case_comment(string case_id, string comment_o) {
            object[] results = this.Invoke("add_callback_case_comment", new object[] {
                        case_id,
                        comment_o});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginadd_callback_case_comment(string case_id, string comment_o, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("add_callback_case_comment", new object[] {
                        case_id,
                        comment_o}, callback, asyncState);
        }
        
        public string Endadd_callback_case_comment(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string bundled_method_request(string method_requests) {
            object[] results = this.Invoke("bundled_method_request", new object[] {
                        method_requests});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginbundled_method_request(string method_requests, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("bundled_method_request", new object[] {
                        method_requests}, callback, asyncState);
        }
        
        public string Endbundled_method_request(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string calendar_bundled_action(string actions) {
            object[] results = this.Invoke("calendar_bundled_action", new object[] {
                        actions});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincalendar_bundled_action(string actions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("calendar_bundled_action", new object[] {
                        actions}, callback, asyncState);
        }
        
        public string Endcalendar_bundled_action(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string call_bridge(string call1_id, string call2_id) {
            object[] results = this.Invoke("call_bridge", new object[] {
                        call1_id,
                        call2_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincall_bridge(string call1_id, string call2_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("call_bridge", new object[] {
                        call1_id,
                        call2_id}, callback, asyncState);
        }
        
        public string Endcall_bridge(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void call_hangup(string call_id) {
            this.Invoke("call_hangup", new object[] {
                        call_id});
        }
        
        public System.IAsyncResult Begincall_hangup(string call_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("call_hangup", new object[] {
                        call_id}, callback, asyncState);
        }
        
        public void Endcall_hangup(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void call_hold(string call_id) {
            this.Invoke("call_hold", new object[] {
                        call_id});
        }
        
        public System.IAsyncResult Begincall_hold(string call_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("call_hold", new object[] {
                        call_id}, callback, asyncState);
        }
        
        public void Endcall_hold(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void call_pickup(string call_id, string webrtcdevice, string devicefilter) {
            this.Invoke("call_pickup", new object[] {
                        call_id,
                        webrtcdevice,
                        devicefilter});
        }
        
        public System.IAsyncResult Begincall_pickup(string call_id, string webrtcdevice, string devicefilter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("call_pickup", new object[] {
                        call_id,
                        webrtcdevice,
                        devicefilter}, callback, asyncState);
        }
        
        public void Endcall_pickup(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string call_transfer(string call_id, string destination) {
            object[] results = this.Invoke("call_transfer", new object[] {
                        call_id,
                        destination});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincall_transfer(string call_id, string destination, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("call_transfer", new object[] {
                        call_id,
                        destination}, callback, asyncState);
        }
        
        public string Endcall_transfer(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string callback_bundled_action(string actions) {
            object[] results = this.Invoke("callback_bundled_action", new object[] {
                        actions});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincallback_bundled_action(string actions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("callback_bundled_action", new object[] {
                        actions}, callback, asyncState);
        }
        
        public string Endcallback_bundled_action(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string change_backoff_timer(string newtime, string extension) {
            object[] results = this.Invoke("change_backoff_timer", new object[] {
                        newtime,
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginchange_backoff_timer(string newtime, string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("change_backoff_timer", new object[] {
                        newtime,
                        extension}, callback, asyncState);
        }
        
        public string Endchange_backoff_timer(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string change_callback_case(string @case) {
            object[] results = this.Invoke("change_callback_case", new object[] {
                        @case});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginchange_callback_case(string @case, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("change_callback_case", new object[] {
                        @case}, callback, asyncState);
        }
        
        public string Endchange_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void change_metadata(string metadata_id, string type, string label, string value, string searchable, string @private) {
            this.Invoke("change_metadata", new object[] {
                        metadata_id,
                        type,
                        label,
                        @value,
                        searchable,
                        @private});
        }
        
        public System.IAsyncResult Beginchange_metadata(string metadata_id, string type, string label, string value, string searchable, string @private, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("change_metadata", new object[] {
                        metadata_id,
                        type,
                        label,
                        value,
                        searchable,
                        @private}, callback, asyncState);
        }
        
        public void Endchange_metadata(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool check_user_rights(string rights, string extension) {
            object[] results = this.Invoke("check_user_rights", new object[] {
                        rights,
                        extension});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Begincheck_user_rights(string rights, string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("check_user_rights", new object[] {
                        rights,
                        extension}, callback, asyncState);
        }
        
        public bool Endcheck_user_rights(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string close_callback_case(string case_id) {
            object[] results = this.Invoke("close_callback_case", new object[] {
                        case_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginclose_callback_case(string case_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("close_callback_case", new object[] {
                        case_id}, callback, asyncState);
        }
        
        public string Endclose_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void contact_add_metadata(string contact_id, string type, string label, string value, string searchable, string @private) {
            this.Invoke("contact_add_metadata", new object[] {
                        contact_id,
                        type,
                        label,
                        @value,
                        searchable,
                        @private});
        }
        
        public System.IAsyncResult Begincontact_add_metadata(string contact_id, string type, string label, string value, string searchable, string @private, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("contact_add_metadata", new object[] {
                        contact_id,
                        type,
                        label,
                        value,
                        searchable,
                        @private}, callback, asyncState);
        }
        
        public void Endcontact_add_metadata(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string create_callback_cases(string cases) {
            object[] results = this.Invoke("create_callback_cases", new object[] {
                        cases});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincreate_callback_cases(string cases, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("create_callback_cases", new object[] {
                        cases}, callback, asyncState);
        }
        
        public string Endcreate_callback_cases(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string create_device_profile(string extension, string device_profile) {
            object[] results = this.Invoke("create_device_profile", new object[] {
                        extension,
                        device_profile});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincreate_device_profile(string extension, string device_profile, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("create_device_profile", new object[] {
                        extension,
                        device_profile}, callback, asyncState);
        }
        
        public string Endcreate_device_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string create_session() {
            object[] results = this.Invoke("create_session", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincreate_session(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("create_session", new object[0], callback, asyncState);
        }
        
        public string Endcreate_session(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool create_session_error(string message) {
            object[] results = this.Invoke("create_session_error", new object[] {
                        message});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Begincreate_session_error(string message, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("create_session_error", new object[] {
                        message}, callback, asyncState);
        }
        
        public bool Endcreate_session_error(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string create_session_version([System.Xml.Serialization.SoapElementAttribute(DataType="integer")] string version, string setting) {
            object[] results = this.Invoke("create_session_version", new object[] {
                        version,
                        setting});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincreate_session_version(string version, string setting, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("create_session_version", new object[] {
                        version,
                        setting}, callback, asyncState);
        }
        
        public string Endcreate_session_version(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string delete_callback_case(string case_id) {
            object[] results = this.Invoke("delete_callback_case", new object[] {
                        case_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begindelete_callback_case(string case_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("delete_callback_case", new object[] {
                        case_id}, callback, asyncState);
        }
        
        public string Enddelete_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string delete_device_profile(string extension, string device_profile_id) {
            object[] results = this.Invoke("delete_device_profile", new object[] {
                        extension,
                        device_profile_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begindelete_device_profile(string extension, string device_profile_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("delete_device_profile", new object[] {
                        extension,
                        device_profile_id}, callback, asyncState);
        }
        
        public string Enddelete_device_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void delete_recording(string recording) {
            this.Invoke("delete_recording", new object[] {
                        recording});
        }
        
        public System.IAsyncResult Begindelete_recording(string recording, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("delete_recording", new object[] {
                        recording}, callback, asyncState);
        }
        
        public void Enddelete_recording(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string delete_statistic_setting(string settings) {
            object[] results = this.Invoke("delete_statistic_setting", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begindelete_statistic_setting(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("delete_statistic_setting", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Enddelete_statistic_setting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void destroy_session(string id) {
            this.Invoke("destroy_session", new object[] {
                        id});
        }
        
        public System.IAsyncResult Begindestroy_session(string id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("destroy_session", new object[] {
                        id}, callback, asyncState);
        }
        
        public void Enddestroy_session(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string events_handled(string id, [System.Xml.Serialization.SoapElementAttribute("events_handled")] string events_handled1) {
            object[] results = this.Invoke("events_handled", new object[] {
                        id,
                        events_handled1});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginevents_handled(string id, string events_handled1, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("events_handled", new object[] {
                        id,
                        events_handled1}, callback, asyncState);
        }
        
        public string Endevents_handled(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string favorite_contact(string contact_id) {
            object[] results = this.Invoke("favorite_contact", new object[] {
                        contact_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginfavorite_contact(string contact_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("favorite_contact", new object[] {
                        contact_id}, callback, asyncState);
        }
        
        public string Endfavorite_contact(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_advanced_settings(string extension) {
            object[] results = this.Invoke("get_advanced_settings", new object[] {
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_advanced_settings(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_advanced_settings", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endget_advanced_settings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_calculated_case_distribution(string filter) {
            object[] results = this.Invoke("get_calculated_case_distribution", new object[] {
                        filter});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_calculated_case_distribution(string filter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_calculated_case_distribution", new object[] {
                        filter}, callback, asyncState);
        }
        
        public string Endget_calculated_case_distribution(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_calendar_eventobjects_info([System.Xml.Serialization.SoapElementAttribute(DataType="integer")] string event_id) {
            object[] results = this.Invoke("get_calendar_eventobjects_info", new object[] {
                        event_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_calendar_eventobjects_info(string event_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_calendar_eventobjects_info", new object[] {
                        event_id}, callback, asyncState);
        }
        
        public string Endget_calendar_eventobjects_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_calendar_events(object filter) {
            object[] results = this.Invoke("get_calendar_events", new object[] {
                        filter});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_calendar_events(object filter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_calendar_events", new object[] {
                        filter}, callback, asyncState);
        }
        
        public string Endget_calendar_events(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_call_log(string date, string extension, string filter, string last_init_epoch, string last_epoch) {
            object[] results = this.Invoke("get_call_log", new object[] {
                        date,
                        extension,
                        filter,
                        last_init_epoch,
                        last_epoch});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_call_log(string date, string extension, string filter, string last_init_epoch, string last_epoch, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_call_log", new object[] {
                        date,
                        extension,
                        filter,
                        last_init_epoch,
                        last_epoch}, callback, asyncState);
        }
        
        public string Endget_call_log(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_callback_cases(string filter, string order) {
            object[] results = this.Invoke("get_callback_cases", new object[] {
                        filter,
                        order});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_callback_cases(string filter, string order, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_callback_cases", new object[] {
                        filter,
                        order}, callback, asyncState);
        }
        
        public string Endget_callback_cases(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_callback_dashboard(string filter) {
            object[] results = this.Invoke("get_callback_dashboard", new object[] {
                        filter});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_callback_dashboard(string filter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_callback_dashboard", new object[] {
                        filter}, callback, asyncState);
        }
        
        public string Endget_callback_dashboard(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_callback_lists(string filter) {
            object[] results = this.Invoke("get_callback_lists", new object[] {
                        filter});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_callback_lists(string filter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_callback_lists", new object[] {
                        filter}, callback, asyncState);
        }
        
        public string Endget_callback_lists(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_callback_lists_where_member(string extension) {
            object[] results = this.Invoke("get_callback_lists_where_member", new object[] {
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_callback_lists_where_member(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_callback_lists_where_member", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endget_callback_lists_where_member(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_calls_info(string calls) {
            object[] results = this.Invoke("get_calls_info", new object[] {
                        calls});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_calls_info(string calls, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_calls_info", new object[] {
                        calls}, callback, asyncState);
        }
        
        public string Endget_calls_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_contacts_info(string contacts, string options) {
            object[] results = this.Invoke("get_contacts_info", new object[] {
                        contacts,
                        options});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_contacts_info(string contacts, string options, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_contacts_info", new object[] {
                        contacts,
                        options}, callback, asyncState);
        }
        
        public string Endget_contacts_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_conversations(string filter) {
            object[] results = this.Invoke("get_conversations", new object[] {
                        filter});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_conversations(string filter, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_conversations", new object[] {
                        filter}, callback, asyncState);
        }
        
        public string Endget_conversations(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_dashboard_data(string array) {
            object[] results = this.Invoke("get_dashboard_data", new object[] {
                        array});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_dashboard_data(string array, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_dashboard_data", new object[] {
                        array}, callback, asyncState);
        }
        
        public string Endget_dashboard_data(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_detail_call_log(string callid) {
            object[] results = this.Invoke("get_detail_call_log", new object[] {
                        callid});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_detail_call_log(string callid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_detail_call_log", new object[] {
                        callid}, callback, asyncState);
        }
        
        public string Endget_detail_call_log(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_device(string id, string device_type, object extension) {
            object[] results = this.Invoke("get_device", new object[] {
                        id,
                        device_type,
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_device(string id, string device_type, object extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_device", new object[] {
                        id,
                        device_type,
                        extension}, callback, asyncState);
        }
        
        public string Endget_device(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_device_profile(string id) {
            object[] results = this.Invoke("get_device_profile", new object[] {
                        id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_device_profile(string id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_device_profile", new object[] {
                        id}, callback, asyncState);
        }
        
        public string Endget_device_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_device_profiles(string extension, string type, object options) {
            object[] results = this.Invoke("get_device_profiles", new object[] {
                        extension,
                        type,
                        options});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_device_profiles(string extension, string type, object options, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_device_profiles", new object[] {
                        extension,
                        type,
                        options}, callback, asyncState);
        }
        
        public string Endget_device_profiles(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_devices(string extension, string type, bool include_profiles, object options) {
            object[] results = this.Invoke("get_devices", new object[] {
                        extension,
                        type,
                        include_profiles,
                        options});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_devices(string extension, string type, bool include_profiles, object options, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_devices", new object[] {
                        extension,
                        type,
                        include_profiles,
                        options}, callback, asyncState);
        }
        
        public string Endget_devices(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_extension_info(string contacts, string order, string extra) {
            object[] results = this.Invoke("get_extension_info", new object[] {
                        contacts,
                        order,
                        extra});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_extension_info(string contacts, string order, string extra, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_extension_info", new object[] {
                        contacts,
                        order,
                        extra}, callback, asyncState);
        }
        
        public string Endget_extension_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_groups() {
            object[] results = this.Invoke("get_groups", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_groups(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_groups", new object[0], callback, asyncState);
        }
        
        public string Endget_groups(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_message(string messageid) {
            object[] results = this.Invoke("get_message", new object[] {
                        messageid});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_message(string messageid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_message", new object[] {
                        messageid}, callback, asyncState);
        }
        
        public string Endget_message(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_messages(string otherpart, string fromid, object sms, object toid, object limit) {
            object[] results = this.Invoke("get_messages", new object[] {
                        otherpart,
                        fromid,
                        sms,
                        toid,
                        limit});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_messages(string otherpart, string fromid, object sms, object toid, object limit, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_messages", new object[] {
                        otherpart,
                        fromid,
                        sms,
                        toid,
                        limit}, callback, asyncState);
        }
        
        public string Endget_messages(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_outgoing_numbers() {
            object[] results = this.Invoke("get_outgoing_numbers", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_outgoing_numbers(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_outgoing_numbers", new object[0], callback, asyncState);
        }
        
        public string Endget_outgoing_numbers(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_phonebook_info(string contacts, string order, string extra) {
            object[] results = this.Invoke("get_phonebook_info", new object[] {
                        contacts,
                        order,
                        extra});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_phonebook_info(string contacts, string order, string extra, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_phonebook_info", new object[] {
                        contacts,
                        order,
                        extra}, callback, asyncState);
        }
        
        public string Endget_phonebook_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_queues_info(string queues, string extra) {
            object[] results = this.Invoke("get_queues_info", new object[] {
                        queues,
                        extra});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_queues_info(string queues, string extra, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_queues_info", new object[] {
                        queues,
                        extra}, callback, asyncState);
        }
        
        public string Endget_queues_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_recordings(string date) {
            object[] results = this.Invoke("get_recordings", new object[] {
                        date});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_recordings(string date, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_recordings", new object[] {
                        date}, callback, asyncState);
        }
        
        public string Endget_recordings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_settings() {
            object[] results = this.Invoke("get_settings", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_settings(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_settings", new object[0], callback, asyncState);
        }
        
        public string Endget_settings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_statistic_extension(string settings) {
            object[] results = this.Invoke("get_statistic_extension", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_statistic_extension(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_statistic_extension", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endget_statistic_extension(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_statistic_report(string settings) {
            object[] results = this.Invoke("get_statistic_report", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_statistic_report(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_statistic_report", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endget_statistic_report(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_statistic_report_with_profile(string profileid) {
            object[] results = this.Invoke("get_statistic_report_with_profile", new object[] {
                        profileid});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_statistic_report_with_profile(string profileid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_statistic_report_with_profile", new object[] {
                        profileid}, callback, asyncState);
        }
        
        public string Endget_statistic_report_with_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_statistic_session_values() {
            object[] results = this.Invoke("get_statistic_session_values", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_statistic_session_values(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_statistic_session_values", new object[0], callback, asyncState);
        }
        
        public string Endget_statistic_session_values(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_statistic_setting(string settings) {
            object[] results = this.Invoke("get_statistic_setting", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_statistic_setting(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_statistic_setting", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endget_statistic_setting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_tagwords() {
            object[] results = this.Invoke("get_tagwords", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_tagwords(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_tagwords", new object[0], callback, asyncState);
        }
        
        public string Endget_tagwords(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_voicemail_count(string category) {
            object[] results = this.Invoke("get_voicemail_count", new object[] {
                        category});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_voicemail_count(string category, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_voicemail_count", new object[] {
                        category}, callback, asyncState);
        }
        
        public string Endget_voicemail_count(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_webrtc_device(string extension, string options) {
            object[] results = this.Invoke("get_webrtc_device", new object[] {
                        extension,
                        options});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_webrtc_device(string extension, string options, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_webrtc_device", new object[] {
                        extension,
                        options}, callback, asyncState);
        }
        
        public string Endget_webrtc_device(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_checkin(string roomnum, string guestname) {
            this.Invoke("hotel_checkin", new object[] {
                        roomnum,
                        guestname});
        }
        
        public System.IAsyncResult Beginhotel_checkin(string roomnum, string guestname, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_checkin", new object[] {
                        roomnum,
                        guestname}, callback, asyncState);
        }
        
        public void Endhotel_checkin(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_checkout(string roomnum) {
            this.Invoke("hotel_checkout", new object[] {
                        roomnum});
        }
        
        public System.IAsyncResult Beginhotel_checkout(string roomnum, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_checkout", new object[] {
                        roomnum}, callback, asyncState);
        }
        
        public void Endhotel_checkout(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_clear_wakeup(string roomnum) {
            this.Invoke("hotel_clear_wakeup", new object[] {
                        roomnum});
        }
        
        public System.IAsyncResult Beginhotel_clear_wakeup(string roomnum, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_clear_wakeup", new object[] {
                        roomnum}, callback, asyncState);
        }
        
        public void Endhotel_clear_wakeup(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string hotel_get_invoice(string roomnum, string startdate, string enddate, bool onlynoninvoiced, bool detailed, bool markasinvoiced) {
            object[] results = this.Invoke("hotel_get_invoice", new object[] {
                        roomnum,
                        startdate,
                        enddate,
                        onlynoninvoiced,
                        detailed,
                        markasinvoiced});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginhotel_get_invoice(string roomnum, string startdate, string enddate, bool onlynoninvoiced, bool detailed, bool markasinvoiced, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_get_invoice", new object[] {
                        roomnum,
                        startdate,
                        enddate,
                        onlynoninvoiced,
                        detailed,
                        markasinvoiced}, callback, asyncState);
        }
        
        public string Endhotel_get_invoice(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string hotel_get_room(string roomnum) {
            object[] results = this.Invoke("hotel_get_room", new object[] {
                        roomnum});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginhotel_get_room(string roomnum, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_get_room", new object[] {
                        roomnum}, callback, asyncState);
        }
        
        public string Endhotel_get_room(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string hotel_get_rooms() {
            object[] results = this.Invoke("hotel_get_rooms", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginhotel_get_rooms(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_get_rooms", new object[0], callback, asyncState);
        }
        
        public string Endhotel_get_rooms(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string hotel_get_wakeup_logs(string roomnum) {
            object[] results = this.Invoke("hotel_get_wakeup_logs", new object[] {
                        roomnum});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginhotel_get_wakeup_logs(string roomnum, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_get_wakeup_logs", new object[] {
                        roomnum}, callback, asyncState);
        }
        
        public string Endhotel_get_wakeup_logs(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_set_ignore_state([System.Xml.Serialization.SoapElementAttribute(DataType="integer")] string id, bool state) {
            this.Invoke("hotel_set_ignore_state", new object[] {
                        id,
                        state});
        }
        
        public System.IAsyncResult Beginhotel_set_ignore_state(string id, bool state, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_set_ignore_state", new object[] {
                        id,
                        state}, callback, asyncState);
        }
        
        public void Endhotel_set_ignore_state(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_set_wakeup(string roomnum, string wakeuptime) {
            this.Invoke("hotel_set_wakeup", new object[] {
                        roomnum,
                        wakeuptime});
        }
        
        public System.IAsyncResult Beginhotel_set_wakeup(string roomnum, string wakeuptime, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_set_wakeup", new object[] {
                        roomnum,
                        wakeuptime}, callback, asyncState);
        }
        
        public void Endhotel_set_wakeup(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void hotel_update_call([System.Xml.Serialization.SoapElementAttribute(DataType="integer")] string id, [System.Xml.Serialization.SoapElementAttribute(DataType="integer")] string duration, string startfee, string minutefee) {
            this.Invoke("hotel_update_call", new object[] {
                        id,
                        duration,
                        startfee,
                        minutefee});
        }
        
        public System.IAsyncResult Beginhotel_update_call(string id, string duration, string startfee, string minutefee, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hotel_update_call", new object[] {
                        id,
                        duration,
                        startfee,
                        minutefee}, callback, asyncState);
        }
        
        public void Endhotel_update_call(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string insert_statistic_setting(string settings) {
            object[] results = this.Invoke("insert_statistic_setting", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begininsert_statistic_setting(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("insert_statistic_setting", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endinsert_statistic_setting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string list_calls() {
            object[] results = this.Invoke("list_calls", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlist_calls(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("list_calls", new object[0], callback, asyncState);
        }
        
        public string Endlist_calls(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string list_contacts() {
            object[] results = this.Invoke("list_contacts", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlist_contacts(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("list_contacts", new object[0], callback, asyncState);
        }
        
        public string Endlist_contacts(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string list_queues() {
            object[] results = this.Invoke("list_queues", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlist_queues(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("list_queues", new object[0], callback, asyncState);
        }
        
        public string Endlist_queues(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string load_dtmf_number(string extension) {
            object[] results = this.Invoke("load_dtmf_number", new object[] {
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginload_dtmf_number(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("load_dtmf_number", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endload_dtmf_number(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string login_to_all_queues(string extension) {
            object[] results = this.Invoke("login_to_all_queues", new object[] {
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlogin_to_all_queues(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("login_to_all_queues", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endlogin_to_all_queues(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string login_to_queue(string queue_id, string extension) {
            object[] results = this.Invoke("login_to_queue", new object[] {
                        queue_id,
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlogin_to_queue(string queue_id, string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("login_to_queue", new object[] {
                        queue_id,
                        extension}, callback, asyncState);
        }
        
        public string Endlogin_to_queue(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string logout_from_all_queues(string extension) {
            object[] results = this.Invoke("logout_from_all_queues", new object[] {
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlogout_from_all_queues(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("logout_from_all_queues", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endlogout_from_all_queues(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string logout_from_queue(string queue_id, string extension) {
            object[] results = this.Invoke("logout_from_queue", new object[] {
                        queue_id,
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginlogout_from_queue(string queue_id, string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("logout_from_queue", new object[] {
                        queue_id,
                        extension}, callback, asyncState);
        }
        
        public string Endlogout_from_queue(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_notloggedon_users(string queue_id) {
            object[] results = this.Invoke("get_notloggedon_users", new object[] {
                        queue_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_notloggedon_users(string queue_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_notloggedon_users", new object[] {
                        queue_id}, callback, asyncState);
        }
        
        public string Endget_notloggedon_users(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string overwrite_statistic_setting(string settings) {
            object[] results = this.Invoke("overwrite_statistic_setting", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginoverwrite_statistic_setting(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("overwrite_statistic_setting", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endoverwrite_statistic_setting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string pause_in_queue(string queue_id, string extension, bool all) {
            object[] results = this.Invoke("pause_in_queue", new object[] {
                        queue_id,
                        extension,
                        all});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginpause_in_queue(string queue_id, string extension, bool all, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("pause_in_queue", new object[] {
                        queue_id,
                        extension,
                        all}, callback, asyncState);
        }
        
        public string Endpause_in_queue(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool peek_messages(string otherpart, object sms) {
            object[] results = this.Invoke("peek_messages", new object[] {
                        otherpart,
                        sms});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Beginpeek_messages(string otherpart, object sms, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("peek_messages", new object[] {
                        otherpart,
                        sms}, callback, asyncState);
        }
        
        public bool Endpeek_messages(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string preload_call(string @string) {
            object[] results = this.Invoke("preload_call", new object[] {
                        @string});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginpreload_call(string @string, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("preload_call", new object[] {
                        @string}, callback, asyncState);
        }
        
        public string Endpreload_call(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string queue_to_events(string id) {
            object[] results = this.Invoke("queue_to_events", new object[] {
                        id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginqueue_to_events(string id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("queue_to_events", new object[] {
                        id}, callback, asyncState);
        }
        
        public string Endqueue_to_events(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string remove_calendar_events(string ids) {
            object[] results = this.Invoke("remove_calendar_events", new object[] {
                        ids});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginremove_calendar_events(string ids, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("remove_calendar_events", new object[] {
                        ids}, callback, asyncState);
        }
        
        public string Endremove_calendar_events(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void remove_metadata(string metadata_id) {
            this.Invoke("remove_metadata", new object[] {
                        metadata_id});
        }
        
        public System.IAsyncResult Beginremove_metadata(string metadata_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("remove_metadata", new object[] {
                        metadata_id}, callback, asyncState);
        }
        
        public void Endremove_metadata(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string reopen_callback_case(string case_id) {
            object[] results = this.Invoke("reopen_callback_case", new object[] {
                        case_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginreopen_callback_case(string case_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("reopen_callback_case", new object[] {
                        case_id}, callback, asyncState);
        }
        
        public string Endreopen_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string resign_callback_case(string case_id) {
            object[] results = this.Invoke("resign_callback_case", new object[] {
                        case_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginresign_callback_case(string case_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("resign_callback_case", new object[] {
                        case_id}, callback, asyncState);
        }
        
        public string Endresign_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string save_calendar_events(string events) {
            object[] results = this.Invoke("save_calendar_events", new object[] {
                        events});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsave_calendar_events(string events, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("save_calendar_events", new object[] {
                        events}, callback, asyncState);
        }
        
        public string Endsave_calendar_events(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string save_callback_lists_membership(string lists) {
            object[] results = this.Invoke("save_callback_lists_membership", new object[] {
                        lists});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsave_callback_lists_membership(string lists, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("save_callback_lists_membership", new object[] {
                        lists}, callback, asyncState);
        }
        
        public string Endsave_callback_lists_membership(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string save_device_profile(string extension, string device_profile, string device_settings) {
            object[] results = this.Invoke("save_device_profile", new object[] {
                        extension,
                        device_profile,
                        device_settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsave_device_profile(string extension, string device_profile, string device_settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("save_device_profile", new object[] {
                        extension,
                        device_profile,
                        device_settings}, callback, asyncState);
        }
        
        public string Endsave_device_profile(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string save_recording_description(string recording, string description) {
            object[] results = this.Invoke("save_recording_description", new object[] {
                        recording,
                        description});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsave_recording_description(string recording, string description, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("save_recording_description", new object[] {
                        recording,
                        description}, callback, asyncState);
        }
        
        public string Endsave_recording_description(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string save_statistic_img(string data) {
            object[] results = this.Invoke("save_statistic_img", new object[] {
                        data});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsave_statistic_img(string data, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("save_statistic_img", new object[] {
                        data}, callback, asyncState);
        }
        
        public string Endsave_statistic_img(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string search(string search_string) {
            object[] results = this.Invoke("search", new object[] {
                        search_string});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginsearch(string search_string, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("search", new object[] {
                        search_string}, callback, asyncState);
        }
        
        public string Endsearch(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void send_chat(string text, string otherpart) {
            this.Invoke("send_chat", new object[] {
                        text,
                        otherpart});
        }
        
        public System.IAsyncResult Beginsend_chat(string text, string otherpart, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("send_chat", new object[] {
                        text,
                        otherpart}, callback, asyncState);
        }
        
        public void Endsend_chat(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void send_sms(string text, string otherpart) {
            this.Invoke("send_sms", new object[] {
                        text,
                        otherpart});
        }
        
        public System.IAsyncResult Beginsend_sms(string text, string otherpart, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("send_sms", new object[] {
                        text,
                        otherpart}, callback, asyncState);
        }
        
        public void Endsend_sms(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool set_advanced_settings(string extension, string settings) {
            object[] results = this.Invoke("set_advanced_settings", new object[] {
                        extension,
                        settings});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Beginset_advanced_settings(string extension, string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_advanced_settings", new object[] {
                        extension,
                        settings}, callback, asyncState);
        }
        
        public bool Endset_advanced_settings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string set_contact_info(string contact_id, string forward, string status, string return_time, string notice, string profile) {
            object[] results = this.Invoke("set_contact_info", new object[] {
                        contact_id,
                        forward,
                        status,
                        return_time,
                        notice,
                        profile});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginset_contact_info(string contact_id, string forward, string status, string return_time, string notice, string profile, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_contact_info", new object[] {
                        contact_id,
                        forward,
                        status,
                        return_time,
                        notice,
                        profile}, callback, asyncState);
        }
        
        public string Endset_contact_info(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void set_group_priority(string groupid, string priority) {
            this.Invoke("set_group_priority", new object[] {
                        groupid,
                        priority});
        }
        
        public System.IAsyncResult Beginset_group_priority(string groupid, string priority, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_group_priority", new object[] {
                        groupid,
                        priority}, callback, asyncState);
        }
        
        public void Endset_group_priority(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void set_group_visible(string groupid, bool visible) {
            this.Invoke("set_group_visible", new object[] {
                        groupid,
                        visible});
        }
        
        public System.IAsyncResult Beginset_group_visible(string groupid, bool visible, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_group_visible", new object[] {
                        groupid,
                        visible}, callback, asyncState);
        }
        
        public void Endset_group_visible(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string set_password(string oldpassword, string newpassword, string newpasswordre) {
            object[] results = this.Invoke("set_password", new object[] {
                        oldpassword,
                        newpassword,
                        newpasswordre});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginset_password(string oldpassword, string newpassword, string newpasswordre, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_password", new object[] {
                        oldpassword,
                        newpassword,
                        newpasswordre}, callback, asyncState);
        }
        
        public string Endset_password(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool set_settings(string settings) {
            object[] results = this.Invoke("set_settings", new object[] {
                        settings});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Beginset_settings(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_settings", new object[] {
                        settings}, callback, asyncState);
        }
        
        public bool Endset_settings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void spy_on_call(string call_id) {
            this.Invoke("spy_on_call", new object[] {
                        call_id});
        }
        
        public System.IAsyncResult Beginspy_on_call(string call_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("spy_on_call", new object[] {
                        call_id}, callback, asyncState);
        }
        
        public void Endspy_on_call(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void start_call(string callnumber) {
            this.Invoke("start_call", new object[] {
                        callnumber});
        }
        
        public System.IAsyncResult Beginstart_call(string callnumber, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("start_call", new object[] {
                        callnumber}, callback, asyncState);
        }
        
        public void Endstart_call(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void subscribe(string id, string subscriptions) {
            this.Invoke("subscribe", new object[] {
                        id,
                        subscriptions});
        }
        
        public System.IAsyncResult Beginsubscribe(string id, string subscriptions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("subscribe", new object[] {
                        id,
                        subscriptions}, callback, asyncState);
        }
        
        public void Endsubscribe(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string take_callback_case(string case_id) {
            object[] results = this.Invoke("take_callback_case", new object[] {
                        case_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begintake_callback_case(string case_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("take_callback_case", new object[] {
                        case_id}, callback, asyncState);
        }
        
        public string Endtake_callback_case(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public bool test_connection() {
            object[] results = this.Invoke("test_connection", new object[0]);
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult Begintest_connection(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("test_connection", new object[0], callback, asyncState);
        }
        
        public bool Endtest_connection(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string unfavorite_contact(string contact_id) {
            object[] results = this.Invoke("unfavorite_contact", new object[] {
                        contact_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginunfavorite_contact(string contact_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("unfavorite_contact", new object[] {
                        contact_id}, callback, asyncState);
        }
        
        public string Endunfavorite_contact(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string unpause_in_queue(string queue_id, string extension, bool all) {
            object[] results = this.Invoke("unpause_in_queue", new object[] {
                        queue_id,
                        extension,
                        all});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginunpause_in_queue(string queue_id, string extension, bool all, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("unpause_in_queue", new object[] {
                        queue_id,
                        extension,
                        all}, callback, asyncState);
        }
        
        public string Endunpause_in_queue(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void unsubscribe(string id, string unsubscriptions) {
            this.Invoke("unsubscribe", new object[] {
                        id,
                        unsubscriptions});
        }
        
        public System.IAsyncResult Beginunsubscribe(string id, string unsubscriptions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("unsubscribe", new object[] {
                        id,
                        unsubscriptions}, callback, asyncState);
        }
        
        public void Endunsubscribe(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string update_device_push_token(string settings) {
            object[] results = this.Invoke("update_device_push_token", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginupdate_device_push_token(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("update_device_push_token", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endupdate_device_push_token(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string update_statistic_setting(string settings) {
            object[] results = this.Invoke("update_statistic_setting", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginupdate_statistic_setting(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("update_statistic_setting", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Endupdate_statistic_setting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public void webrtc_register(string extension, string browserid, string options) {
            this.Invoke("webrtc_register", new object[] {
                        extension,
                        browserid,
                        options});
        }
        
        public System.IAsyncResult Beginwebrtc_register(string extension, string browserid, string options, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("webrtc_register", new object[] {
                        extension,
                        browserid,
                        options}, callback, asyncState);
        }
        
        public void Endwebrtc_register(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string update_photo(string image64, string image_meta, string contact_info) {
            object[] results = this.Invoke("update_photo", new object[] {
                        image64,
                        image_meta,
                        contact_info});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginupdate_photo(string image64, string image_meta, string contact_info, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("update_photo", new object[] {
                        image64,
                        image_meta,
                        contact_info}, callback, asyncState);
        }
        
        public string Endupdate_photo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string clear_photo(string contact_id, string contact_type) {
            object[] results = this.Invoke("clear_photo", new object[] {
                        contact_id,
                        contact_type});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginclear_photo(string contact_id, string contact_type, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("clear_photo", new object[] {
                        contact_id,
                        contact_type}, callback, asyncState);
        }
        
        public string Endclear_photo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string download_images(string filenames_array) {
            object[] results = this.Invoke("download_images", new object[] {
                        filenames_array});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begindownload_images(string filenames_array, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("download_images", new object[] {
                        filenames_array}, callback, asyncState);
        }
        
        public string Enddownload_images(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string delete_device_push_token(string settings) {
            object[] results = this.Invoke("delete_device_push_token", new object[] {
                        settings});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begindelete_device_push_token(string settings, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("delete_device_push_token", new object[] {
                        settings}, callback, asyncState);
        }
        
        public string Enddelete_device_push_token(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_profile_status_mappings(string extension, string extension_for_status_name_perspective) {
            object[] results = this.Invoke("get_profile_status_mappings", new object[] {
                        extension,
                        extension_for_status_name_perspective});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_profile_status_mappings(string extension, string extension_for_status_name_perspective, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_profile_status_mappings", new object[] {
                        extension,
                        extension_for_status_name_perspective}, callback, asyncState);
        }
        
        public string Endget_profile_status_mappings(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_device_profiles_for_queues(string queues) {
            object[] results = this.Invoke("get_device_profiles_for_queues", new object[] {
                        queues});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_device_profiles_for_queues(string queues, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_device_profiles_for_queues", new object[] {
                        queues}, callback, asyncState);
        }
        
        public string Endget_device_profiles_for_queues(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string update_device_profiles_for_queues(string mappings, bool cleanup) {
            object[] results = this.Invoke("update_device_profiles_for_queues", new object[] {
                        mappings,
                        cleanup});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginupdate_device_profiles_for_queues(string mappings, bool cleanup, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("update_device_profiles_for_queues", new object[] {
                        mappings,
                        cleanup}, callback, asyncState);
        }
        
        public string Endupdate_device_profiles_for_queues(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_user_whitelists(string user_id) {
            try {
                object[] results = this.Invoke("get_user_whitelists", new object[] {
                            user_id});
                return ((string)(results[0]));
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                Console.WriteLine(e.Message);
                throw;
            }
        }
        
        public System.IAsyncResult Beginget_user_whitelists(string user_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_user_whitelists", new object[] {
                        user_id}, callback, asyncState);
        }
        
        public string Endget_user_whitelists(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelists_get(string extension) {
            try {
                object[] results = this.Invoke("whitelists_get", new object[] {
                            extension});
                return ((string)(results[0]));
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                Console.WriteLine(e.Message);
                throw;
            }
        }
        
        public System.IAsyncResult Beginwhitelists_get(string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelists_get", new object[] {
                        extension}, callback, asyncState);
        }
        
        public string Endwhitelists_get(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_create(string user_id, string list_name) {
            object[] results = this.Invoke("whitelist_create", new object[] {
                        user_id,
                        list_name});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_create(string extension, string list_name, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_create", new object[] {
                        extension,
                        list_name}, callback, asyncState);
        }
        
        public string Endwhitelist_create(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_delete(string extension, string list_id) {
            object[] results = this.Invoke("whitelist_delete", new object[] {
                        extension,
                        list_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_delete(string extension, string list_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_delete", new object[] {
                        extension,
                        list_id}, callback, asyncState);
        }
        
        public string Endwhitelist_delete(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_set_activation(string list_id, int activation) {
            object[] results = this.Invoke("whitelist_set_activation", new object[] {
                        list_id,
                        activation});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_set_activation(string list_id, int activation, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_set_activation", new object[] {
                        list_id,
                        activation}, callback, asyncState);
        }
        
        public string Endwhitelist_set_activation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_set_autopbxpriority(string list_id, int auto_pbx_prio) {
            object[] results = this.Invoke("whitelist_set_autopbxpriority", new object[] {
                        list_id,
                        auto_pbx_prio});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_set_autopbxpriority(string list_id, int auto_pbx_prio, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_set_autopbxpriority", new object[] {
                        list_id,
                        auto_pbx_prio}, callback, asyncState);
        }
        
        public string Endwhitelist_set_autopbxpriority(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_rename(string list_id, string new_name) {
            object[] results = this.Invoke("whitelist_rename", new object[] {
                        list_id,
                        new_name});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_rename(string list_id, string new_name, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_rename", new object[] {
                        list_id,
                        new_name}, callback, asyncState);
        }
        
        public string Endwhitelist_rename(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_add_number(string list_id, string entry_name, string entry_prefix, string entry_number) {
            object[] results = this.Invoke("whitelist_add_number", new object[] {
                        list_id,
                        entry_name,
                        entry_prefix,
                        entry_number});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_add_number(string list_id, string entry_name, string entry_prefix, string entry_number, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_add_number", new object[] {
                        list_id,
                        entry_name,
                        entry_prefix,
                        entry_number}, callback, asyncState);
        }
        
        public string Endwhitelist_add_number(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_remove_number(string list_id, string entry_prefix, string entry_number) {
            object[] results = this.Invoke("whitelist_remove_number", new object[] {
                        list_id,
                        entry_prefix,
                        entry_number});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_remove_number(string list_id, string entry_prefix, string entry_number, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_remove_number", new object[] {
                        list_id,
                        entry_prefix,
                        entry_number}, callback, asyncState);
        }
        
        public string Endwhitelist_remove_number(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_rename_number(string list_id, string entry_prefix, string entry_number, string new_name) {
            object[] results = this.Invoke("whitelist_rename_number", new object[] {
                        list_id,
                        entry_prefix,
                        entry_number,
                        new_name});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_rename_number(string list_id, string entry_prefix, string entry_number, string new_name, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_rename_number", new object[] {
                        list_id,
                        entry_prefix,
                        entry_number,
                        new_name}, callback, asyncState);
        }
        
        public string Endwhitelist_rename_number(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_add_extensions(string list_id, string extensions) {
            object[] results = this.Invoke("whitelist_add_extensions", new object[] {
                        list_id,
                        extensions});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_add_extensions(string list_id, string extensions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_add_extensions", new object[] {
                        list_id,
                        extensions}, callback, asyncState);
        }
        
        public string Endwhitelist_add_extensions(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_remove_extension(string list_id, string extension) {
            object[] results = this.Invoke("whitelist_remove_extension", new object[] {
                        list_id,
                        extension});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_remove_extension(string list_id, string extension, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_remove_extension", new object[] {
                        list_id,
                        extension}, callback, asyncState);
        }
        
        public string Endwhitelist_remove_extension(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string whitelist_get_extensions(string list_id) {
            object[] results = this.Invoke("whitelist_get_extensions", new object[] {
                        list_id});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginwhitelist_get_extensions(string list_id, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("whitelist_get_extensions", new object[] {
                        list_id}, callback, asyncState);
        }
        
        public string Endwhitelist_get_extensions(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string callback_case_preload_call(string case_id, string destination) {
            object[] results = this.Invoke("callback_case_preload_call", new object[] {
                        case_id,
                        destination});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Begincallback_case_preload_call(string case_id, string destination, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("callback_case_preload_call", new object[] {
                        case_id,
                        destination}, callback, asyncState);
        }
        
        public string Endcallback_case_preload_call(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string get_voicemail_messages(int start, int limit) {
            object[] results = this.Invoke("get_voicemail_messages", new object[] {
                        start,
                        limit});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginget_voicemail_messages(int start, int limit, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("get_voicemail_messages", new object[] {
                        start,
                        limit}, callback, asyncState);
        }
        
        public string Endget_voicemail_messages(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:wsAction", RequestNamespace="urn:ws", ResponseNamespace="urn:ws")]
        public string set_voicemail_message_status(string vm_unique_id, string status) {
            object[] results = this.Invoke("set_voicemail_message_status", new object[] {
                        vm_unique_id,
                        status});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult Beginset_voicemail_message_status(string vm_unique_id, string status, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("set_voicemail_message_status", new object[] {
                        vm_unique_id,
                        status}, callback, asyncState);
        }
        
        public string Endset_voicemail_message_status(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
}
