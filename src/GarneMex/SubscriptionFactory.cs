/*
 * Builds a list of event subscriptions as JSON objects and sends the whole list to the web service
 * in one subscribe or unsubscribe call. CreateSubscription adds name/object pairs, the two Send
 * methods serialize the list with ToString and pass it along with the current session id, and
 * ClearSubscriptionList starts a fresh list. The completion callbacks are empty, so the server's
 * reply is not looked at.
 */
using System;
using System.Json;

namespace GarneMex
{
    public class SubscriptionFactory
    {
        /// <summary>
        /// Member names are sent as the subscription "name" text, so renaming a member changes what
        /// the server receives.
        /// </summary>
        public enum EventTypes
        {
            call_update,
            queue_update,
            incoming_call,
            contact_update,
            call_start,
            call_terminated,
            message_update,
            session_update,
            calllog_update,
            recordings_update,
            groups_update,
            conversation_update,
            exts_changed,
            queues_changed,
            pb_changed,
            ext_rights_changed,
            device_update,
            devices_changed,
            device_profile_update,
            device_profiles_changed,
            cl_cases_update,
            cl_update,
            pbx_cls_changed,
            cl_case_notify,
            ext_status_mappings_update,
            pbx_status_mappings_update,
            voicemail_update
        }

        /// <summary>
        /// Sending does not empty the list, so the same entries can be subscribed and later
        /// unsubscribed until ClearSubscriptionList replaces it.
        /// </summary>
        MyJsonList subscriptions = new MyJsonList();

        public void subscribeCompleted(IAsyncResult ar) { }

        public void unsubscribeCompleted(IAsyncResult ar) { }

        public void SendSubscriptions()
        {
            // With no entries or no web session nothing is sent, and the request is not kept to
            // send later.
            if (subscriptions.Count() > 0 && ProgramManager.WebSession != null)
            {
                ProgramManager.WebService.Beginsubscribe(ProgramManager.WebSession.Id, subscriptions.ToString(), new AsyncCallback(subscribeCompleted), null);
            }
        }

        public void SendUnSubscriptions()
        {
            if (subscriptions.Count() > 0 && ProgramManager.WebSession != null)
            {
                ProgramManager.WebService.Beginunsubscribe(ProgramManager.WebSession.Id, subscriptions.ToString(), new AsyncCallback(unsubscribeCompleted), null);
            }
        }

        /// <summary>
        /// Duplicates are not checked, so subscribing to the same type twice adds two entries; any
        /// failure is only written to the console.
        /// </summary>
        public void CreateSubscription(EventTypes name, JsonValue obj)
        {
            try
            {
                MyJsonObject subscription = new MyJsonObject();
                // Enum.GetName gives the member's text, for example "call_update" for
                // EventTypes.call_update, and null for a value that is not defined.
                subscription.Add("name", Enum.GetName(typeof(EventTypes), name));
                subscription.Add("object", obj);
                subscriptions.Add(subscription);

            }
            catch (Exception e)
            {
                System.Console.WriteLine("CreateSubscription failed: " + e.Message);
            }
        }

        public void ClearSubscriptionList()
        {
            // After this, the Send methods do nothing until new subscriptions are added.
            subscriptions = new MyJsonList();
        }
    }
}
