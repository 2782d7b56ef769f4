using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace baresipdotnet
{
    public class BaresipCall
    {
        public IntPtr BaresipCallPtr; //        struct call *call;
        public IntPtr BaresipUAPtr; //        struct ua *ua;

        //app specific parameters
        public string uuid;
        public string Callid; //like id_0
        public string DisplayName = "";
        public string NSId = "";
        public string OtherPartUri = "";
        public string OtherPartNumber = "";

        public void ParseOtherPart(string otherpart_uri)
        {
            OtherPartUri = otherpart_uri;
            string[] rsplit = otherpart_uri.Split(new char[] { '@' });
            if (rsplit.Length > 1)
            {
                string[] ru = rsplit[0].Split(new char[] { ':' });
                if (ru.Length > 1)
                {
                    OtherPartNumber = ru[1];
                }
            }
            ParsePeername(otherpart_uri);
        }

        public void ParsePeername(string peername)
        {
            string[] items = peername.Split(new char[] { ';' });
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i];
                if (item.StartsWith("NS_id=", StringComparison.Ordinal))
                {
                    NSId = item.Replace("NS_id=", "");
                }
                else if (item.StartsWith("dn=", StringComparison.Ordinal))
                {
                    DisplayName = item.Replace("dn=", "");
                }
            }
        }
    }

    public class Baresip
    {
        public static string version;
        private static readonly char KEYCODE_REL = Convert.ToChar(Convert.ToUInt32("0x04", 16));
        private const string LIBNAME = "baresip";
        private static readonly bool CAMERA_FPS_MEASURE = false;

        public static string useragent = "Solvelor Client";
        public static string conf_home = null;
        private static log loghandler_st;

        public delegate void OnStackEvent(UA_Event type, BaresipCall call);

        public static OnStackEvent StackEventCb = null;

        public delegate void OnLogMessage(log_level level, string message);

        public static OnLogMessage LogMessageCb = null;

        // Globs

        /* initialize the libre state */
        [DllImport(LIBNAME)]
        private static extern int libre_init();

        /* init modules (by function ptr array) */
        [DllImport(LIBNAME)]
        private static extern void mod_init();

        /* configure vmodule, access via conf_config() */
        [DllImport(LIBNAME)]
        private static extern int conf_configure();

        /* access Baresip-config */
        [DllImport(LIBNAME)]
        private static extern IntPtr conf_config();

        /* initialize the Baresip-library */
        [DllImport(LIBNAME)]
        private static extern int baresip_init(IntPtr /* struct config * */ conf_config, bool prefer_ipv6);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct play * */ baresip_player();

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct play * */ play_set_path(IntPtr /* struct play * */ player,
            IntPtr /* const char * */ path);


        /* set debug handler to STDERR */
        [DllImport(LIBNAME)]
        private static extern void log_enable_debug(bool enable);

        [DllImport(LIBNAME)]
        private static extern void log_enable_stderr(bool enable);

        [DllImport(LIBNAME)]
        private static extern void log_enable_info(bool enable);

        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct le
        {
            private IntPtr prev;
            private IntPtr next;
            private IntPtr list;
            private IntPtr data;
        }

        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct log
        {
            private le le;
            public IntPtr h;
        }

        public enum log_level
        {
            LEVEL_DEBUG,
            LEVEL_INFO,
            LEVEL_WARN,
            LEVEL_ERROR
        }

        private delegate void log_handler_cb(log_level level, string message);
        private static log_handler_cb log_handler_instance = log_handler;

        [DllImport(LIBNAME)]
        private static extern void log_register_handler(IntPtr handler);

        [DllImport(LIBNAME)]
        private static extern void conf_path_set(IntPtr conf_path);

        [DllImport(LIBNAME)]
        private static extern int conf_modules();

        /* close Baresip-config */
        [DllImport(LIBNAME)]
        private static extern void conf_close();

        [DllImport(LIBNAME)]
        private static extern int module_load(string name);

        [DllImport(LIBNAME)]
        private static extern int module_unload(string name);

        /* start baresip main loop, the re_main routine */
        [DllImport(LIBNAME)]
        private static extern int re_main(IntPtr signal_handler);

        [DllImport(LIBNAME)]
        private static extern void re_thread_enter();

        [DllImport(LIBNAME)]
        private static extern void re_thread_leave();

        // --
        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct network */ baresip_network();

        [DllImport(LIBNAME)]
        private static extern void /* struct network */ net_force_change(IntPtr network);

        /* initialize the UA-library*/
        [DllImport(LIBNAME)]
        private static extern int ua_init(string log, bool udp, bool tcp, bool tls, bool prefer_ipv6);

        /* allocates a new UA-account and start the registration if set in the account string*/
        [DllImport(LIBNAME)]
        private static extern int ua_alloc(IntPtr struct_ua, string aor);

        /* close the UA-library*/
        [DllImport(LIBNAME)]
        private static extern void ua_close();

        /* stop all UA-accounts */
        [DllImport(LIBNAME)]
        private static extern void ua_stop_all(bool forced);

        /* get the current UA / by pass in the struct ua-pointer for a multi-account-based design*/
        [DllImport(LIBNAME)]
        private static extern IntPtr uag_current();

        /* get the uri from the registration of the accounts */
        [DllImport(LIBNAME)]
        private static extern IntPtr ua_cuser(IntPtr ua);

        /* Triggers the registration-pipeline - returns 0 or errorcode; registration is async and returns one of the UA_Events*/
        [DllImport(LIBNAME)]
        private static extern int ua_register(IntPtr /** struct ua pointer **/ ua);

        /* Triggers the unregistration-pipeline - returns 0 or errorcode; unregistration is async and returns one of the UA_Events*/
        [DllImport(LIBNAME)]
        private static extern int ua_unregister(IntPtr /** struct ua pointer **/ ua);

        /* checks this UA-account is connected to a sip-account or is in the progress of doing so" */
        [DllImport(LIBNAME)]
        private static extern bool ua_isregistered(IntPtr /** struct ua pointer **/ ua);

        /* establish a call to the target-param */
        [DllImport(LIBNAME)]
        private static extern int ua_connect(IntPtr /** struct ua pointer **/ ua,
            IntPtr /** call** ptr */ optional_callp,
            string /** from_uri */
                optional_from_uri, /* if null, the uri of the called account is taken, if not, the least part of the uri from the account */
        string uri, string opt_params, vidmode vmode /* set the mode for video/audio-content */);

        /* answers a call */
        [DllImport(LIBNAME)]
        private static extern int ua_answer(IntPtr /** struct ua pointer **/  ua, IntPtr call);

        /* hangs up a call*/
        [DllImport(LIBNAME)]
        private static extern int ua_hangup(IntPtr /** struct ua pointer **/  ua, IntPtr call, int scode,
            string reason);

        [DllImport(LIBNAME)]
        private static extern int uag_event_register(IntPtr /** ua_event_h */ ua_event_h, IntPtr /** void* */  args);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* call pointer */ ua_call(IntPtr ua);

        [DllImport(LIBNAME)]
        private static extern int ua_destroy(IntPtr ua);

        [DllImport(LIBNAME)]
        private static extern bool call_has_video(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct video ptr */ call_video(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct audio ptr */ call_audio(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern IntPtr call_peername(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern IntPtr call_peeruri(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern int call_id(IntPtr call);

        [DllImport(LIBNAME)]
        private static extern IntPtr call_hold(IntPtr call, bool hold);

        [DllImport(LIBNAME)]
        private static extern IntPtr call_send_digit(IntPtr call, char digit);

        [DllImport(LIBNAME)]
        private static extern IntPtr call_transfer(IntPtr call, string desturi);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct audio ptr */ audio_mute(IntPtr /* struct audio ptr */ audio, bool mute);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct audio ptr */ audio_stop(IntPtr /* struct audio ptr */ audio);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* struct audio ptr */ audio_start(IntPtr /* struct audio ptr */ audio);

        [DllImport(LIBNAME)]
        private static extern int /* struct video ptr */ video_view(IntPtr /* struct video ptr */ video);

        [DllImport(LIBNAME)]
        private static extern void /* struct video ptr */ video_stop(IntPtr /* struct video ptr */ video);

        [DllImport(LIBNAME)]
        private static extern int /* struct video ptr */ video_start(IntPtr /* struct video ptr */ video, string peer);

        [DllImport(LIBNAME)]
        private static extern void /* struct video ptr */ video_mute(IntPtr /* struct video ptr */ video, bool muted);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* void ptr */ video_vsrc(IntPtr /* struct video ptr */ video);

        [DllImport(LIBNAME)]
        private static extern IntPtr /* void ptr */ video_vidisp(IntPtr /* struct video ptr */ video);

        [DllImport(LIBNAME)]
        private static extern int /* void ptr */ opengles_reset(IntPtr /* vidisp ptr */ vidisp);

        [DllImport(LIBNAME)]
        private static extern int /* render */ opengles_render_safe(IntPtr /* vidisp ptr */ vidisp);

        [DllImport(LIBNAME)]
        private static extern int /* simple framebuffer */ acam_handle_video_yv12(
            IntPtr /* vsrc ptr*/ vidsrc,
            IntPtr /* data */ buf,
            int width,
            int height,
            int rotation);

        // --- audio ---
        [DllImport(LIBNAME)]
        private static extern IntPtr /* void ptr */ audio_ausrc(IntPtr /* audio ptr */ audio);

        [DllImport(LIBNAME)]
        private static extern int /* audio from mic */ amic_handle_audio(
            IntPtr /* audio_src_handlr memory */ ausrc,
            IntPtr /* data */ buf,
            int size);

        [DllImport(LIBNAME)]
        private static extern int /* can or is the sample rate be > 0 */ amic_samplerate(
            IntPtr /* audio_src_handlr memory */ ausrc);

        [DllImport(LIBNAME)]
        private static extern int /* can or is the sample ptime be > 0 */ amic_ptime(
            IntPtr /* audio_src_handlr memory */ ausrc);

        [DllImport(LIBNAME)]
        private static extern int /* can or is the channel count be > 0 */ amic_channels(
            IntPtr /* audio_src_handlr memory */ ausrc);

        private static List<BaresipCall> calls = new List<BaresipCall>();

        private static BaresipCall _find_call(IntPtr call)
        {
            return calls.Find(obj => obj.BaresipCallPtr == call);
        }

        private static IntPtr _get_video(IntPtr call)
        {
            if (call == IntPtr.Zero)
            {
                call = _get_call();
            }

            IntPtr video = call_video(call);

            return video;
        }

        private static IntPtr _get_audio(IntPtr call)
        {
            if (call == IntPtr.Zero)
            {
                call = _get_call();
            }

            IntPtr audio = call_audio(call);

            return audio;
        }

        private static IntPtr _get_call()
        {
            var current = uag_current();
            if (current == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            var call = ua_call(current);
            return call;
        }

        private static IntPtr _get_vidsrc(IntPtr call)
        {
            var video = _get_video(call);
            if (video == IntPtr.Zero)
            {
                return video;
            }

            return video_vsrc(video);
        }

        private static IntPtr _get_vidisp(IntPtr call)
        {
            var video = _get_video(call);
            if (video == IntPtr.Zero)
            {
                return video;
            }

            return video_vidisp(video);
        }

        /* Start a thread (baresips MainLoop) so the app can process other tasks.
         * If the app is destroyed, then this thread gets off the CLR with itself */

        private static Thread _startBaresipMainLoop()
        {
            var _main = new Thread(_baresipMainLoop);
            _main.IsBackground = false; // prevent main process from ending
            _main.Priority = ThreadPriority.Highest; // set thread priority to highest
            _main.Start();
            return _main;
        }

        private static void _baresipMainLoop()
        {
            int err = 0;
            bool forever = true;
            while (forever)
            {
                if (err == 0)
                {
                    err = re_main(IntPtr.Zero);
                    Console.WriteLine("re_main returned err: " + err);
                }
            }
        }

        private static void _signalHandler(int sig)
        {
            Console.WriteLine("Terminated by signal: " + sig);
            ua_stop_all(true);
        }

        private static bool _is_registered()
        {
            var ua = uag_current();
            var reg = ua_isregistered(ua);
            return reg;
        }

        private static bool _callactive()
        {
            IntPtr uag = uag_current();
            IntPtr call = ua_call(uag);
            if (call != IntPtr.Zero)
            {
                return true;
            }

            return false;
        }

        private static Thread StartAndroidCameraFpsMeasure()
        {
            var _main = new Thread(androidFpsMeasure);
            _main.IsBackground = false; // prevent main process from ending
            _main.Priority = ThreadPriority.Highest; // set thread priority to highest
            _main.Start();
            return _main;
        }

        private static int fps = 0;

        private static void androidFpsMeasure()
        {
            while (true)
            {
                Thread.Sleep(1000);
                var fps_c = fps;
                fps = 0;
                Console.WriteLine("Android cam fps: " + fps_c);
            }
        }

        private static void log_handler(log_level level, string message)
        {
            if (LogMessageCb != null)
            {
                ThreadPool.QueueUserWorkItem(obj => { LogMessageCb(level, message); }, null);
            }
        }

        private delegate void ua_event_handler_cb(IntPtr ua, UA_Event ev, IntPtr call, string prm, IntPtr arg);
        private static ua_event_handler_cb ua_event_handler_instance = ua_event_handler; 

        public enum UA_Event
        {
            UA_EVENT_REGISTERING,
            UA_EVENT_REGISTER_OK,
            UA_EVENT_REGISTER_FAIL,
            UA_EVENT_UNREGISTERING,
            UA_EVENT_SHUTDOWN,
            UA_EVENT_EXIT,
            UA_EVENT_CALL_INCOMING,
            UA_EVENT_CALL_RINGING,
            UA_EVENT_CALL_PROGRESS,
            UA_EVENT_CALL_ESTABLISHED,
            UA_EVENT_CALL_CLOSED,
            UA_EVENT_CALL_TRANSFER_FAILED,
            UA_EVENT_CALL_DTMF_START,
            UA_EVENT_CALL_DTMF_END,
            UA_EVENT_MAX
        }

        private static int register_retry_time_ms = 500;

        private static void ua_event_handler(IntPtr ua, UA_Event ev, IntPtr call, string prm, IntPtr arg)
        {
            var evname = ev.ToString() ?? "";
            Console.WriteLine("ua_event_handler: " + evname + ", prm: " + prm);
            switch (ev)
            {
                case UA_Event.UA_EVENT_REGISTER_OK: {
                    register_retry_time_ms = 500;
                    break;
                }
                case UA_Event.UA_EVENT_REGISTER_FAIL:
                    //try to register until success
                    ThreadPool.QueueUserWorkItem(obj => {
                        Console.WriteLine("reg failed, sleeping: " + register_retry_time_ms + "ms and trying again");
                        Thread.Sleep(register_retry_time_ms);
                        var max_ms = 60 * 1000;
                        register_retry_time_ms *= 2;
                        if (register_retry_time_ms >= max_ms) //60 sec
                        {
                            register_retry_time_ms = max_ms;
                        }

                        if (shouldRegister)
                        {
                            Register();
                        }
                        else
                        {
                            Unregister();
                        }
                    });
                    break;
                case UA_Event.UA_EVENT_REGISTERING:
                    break;
                case UA_Event.UA_EVENT_UNREGISTERING:
                    break;
                case UA_Event.UA_EVENT_SHUTDOWN:
                    break;
                case UA_Event.UA_EVENT_EXIT:
                    break;
                case UA_Event.UA_EVENT_CALL_INCOMING:
                    break;
                case UA_Event.UA_EVENT_CALL_RINGING:
                    break;
                case UA_Event.UA_EVENT_CALL_PROGRESS:
                    break;
                case UA_Event.UA_EVENT_CALL_ESTABLISHED:
                    break;
                case UA_Event.UA_EVENT_CALL_CLOSED:
                    break;
                case UA_Event.UA_EVENT_CALL_TRANSFER_FAILED:
                    break;
                case UA_Event.UA_EVENT_CALL_DTMF_START:
                    break;
                case UA_Event.UA_EVENT_CALL_DTMF_END:
                    break;
                case UA_Event.UA_EVENT_MAX:
                    break;
                default:
                    break;
            }

            BaresipCall existCall = null;
            if (call != IntPtr.Zero)
            {
                existCall = _find_call(call);
                
                if (existCall == null)
                {
                    //sipua.c line-85/435, ua_event -> calld
                    existCall = new BaresipCall();
                    existCall.BaresipCallPtr = call;
                    existCall.BaresipUAPtr = ua;
                    existCall.ParseOtherPart(prm);
                
                    var id = call_id(call);
                    existCall.Callid = "id_" + id; // call-ids always start with id_ like id_3
                
                    IntPtr call_peername_ptr = call_peername(call);
                    if (IntPtr.Zero != call_peername_ptr)
                    {
                        try
                        {
                            var peername = Marshal.PtrToStringAnsi(call_peername_ptr);
                            existCall.ParsePeername(peername);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                    
                    calls.Add(existCall);
                }

                if (existCall != null && ev == UA_Event.UA_EVENT_CALL_CLOSED)
                {
                    calls.Remove(existCall);
                }
            }

            if (StackEventCb != null)
            {
                ThreadPool.QueueUserWorkItem(obj => { StackEventCb(ev, existCall); }, null);
            }
        }

        public static void OpenglesRender() //android-gles
        {
            IntPtr vidisp = _get_vidisp(IntPtr.Zero);
            if (vidisp != IntPtr.Zero)
            {
                opengles_render_safe(vidisp);
            }
        }

        public static void SendVideoToAcamModule(IntPtr data, int width, int height, int rotation)
        {
            var vidsrc = _get_vidsrc(IntPtr.Zero);
            if (vidsrc != IntPtr.Zero)
            {
                acam_handle_video_yv12(
                    vidsrc,
                    data, width, height, rotation);
            }

            if (CAMERA_FPS_MEASURE)
            {
                fps++;
            }
        }

        public static IntPtr GetAusrc() //android-opensl
        {
            IntPtr audio = _get_audio(IntPtr.Zero);
            if (audio == IntPtr.Zero)
            {
                return audio;
            }

            return audio_ausrc(audio);
        }

        public static int GetAmicSamplerate()
        {
            var ausrc = GetAusrc();
            if (ausrc == IntPtr.Zero)
            {
                return -1;
            }

            return amic_samplerate(ausrc);
        }

        public static int GetAmicPtime()
        {
            var ausrc = GetAusrc();
            if (ausrc == IntPtr.Zero)
            {
                return -1;
            }

            return amic_ptime(ausrc);
        }

        public static int GetAmicChannels()
        {
            var ausrc = GetAusrc();
            if (ausrc == IntPtr.Zero)
            {
                return -1;
            }

            return amic_channels(ausrc);
        }


        public static IntPtr unmanaged_audio_buffer = IntPtr.Zero;
        public static int unmanaged_audio_buffer_size = 0;
        public static void SendAudioToAmicModule(byte[] data, int size)
        {
            var ausrc = GetAusrc();
            if (ausrc == IntPtr.Zero)
            {
                return;
            }
            if (unmanaged_audio_buffer_size != size)
            {
                if (unmanaged_audio_buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanaged_audio_buffer);
                }

                unmanaged_audio_buffer_size = size;
                unmanaged_audio_buffer = Marshal.AllocHGlobal(unmanaged_audio_buffer_size);
                Console.WriteLine("alloced: " + size);
            }

            Marshal.Copy(data, 0, unmanaged_audio_buffer, size);
            amic_handle_audio(ausrc, unmanaged_audio_buffer, size);
        }

        public static bool CallHasVideo(BaresipCall call = null)
        {
            re_thread_enter();

            IntPtr callixptr = IntPtr.Zero;
            if (call != null)
            {
                callixptr = call.BaresipCallPtr;
            }
            else
            {
                callixptr = _get_call();
            }

            var result = call_has_video(callixptr);
            re_thread_leave();

            return result;
        }

        public static void OpenglesReset()
        {
            re_thread_enter();
            var vidisp = _get_vidisp(IntPtr.Zero);
            if (vidisp != IntPtr.Zero)
            {
                ThreadPool.QueueUserWorkItem(obj => {
                    re_thread_enter();
                    opengles_reset(vidisp);
                    re_thread_leave();
                }, null);
            }

            re_thread_leave();
        }

        public static String GetPlatform()
        {
            var platform = "android";
#if __IOS__
            platform = "ios";
#endif
            return platform;
        }

        public static string GetPlatformNice()
        {
            var platform = "Android";
#if __IOS__
            platform = "iOS";
#endif
            return platform;
        }

        public static string GetUUID()
        {
            if (conf_home == null)
            {
                Console.WriteLine("Must set conf_home first and stack must have started once..");
                return null;
            }

            var uuid = "";
            using (StreamReader sr = new StreamReader(conf_home + "/uuid"))
            {
                uuid = sr.ReadToEnd();
            }

            return uuid;
        }

        public static void ChangeConfig(string key, string value)
        {
            if (conf_home == null)
            {
                return;
            }

            BaresipConfig.ChangeParameter(conf_home + "/config", key, value);
            Reload(false); // reload without unregistering
        }

        public static void Reload(bool reloadAccount)
        {
            lock (syncLock)
            {
                //check if config file exists
                re_thread_enter();
                var confConfigReturn = conf_configure();
                re_thread_leave();

                
                if (reloadAccount) // force account reload
                {
                    Console.WriteLine("ua_destroy and account reload");

                    re_thread_enter();
                    var uag = uag_current();
                    while (uag != IntPtr.Zero)
                    {
                        if (_is_registered())
                        {
                            Console.WriteLine("ua_unregister: " + uag);
                            ua_unregister(uag_current());
                        }

                        Console.WriteLine("ua_destroy: " + uag);
                        ua_destroy(uag);
                        uag = uag_current();
                    }

                    module_unload("account");
                    module_load("account");
                    re_thread_leave();
                    Console.WriteLine("reload finished");
                }
            }
        }

        /* Main UA Funcs*/

        /* 0, where to log */
        private static int UAStart()
        {
            int err;
            String log = useragent + " " + GetPlatformNice() + "/" + version;
            err = ua_init(log, true, true, true /* tls has to be present */, false);

            /* Load modules
             * This is span in a own private baresip config. Within the moddules specific ones fill be loaded
             * SOmetimes some will fail to load - this is absulutly ok
             */
            err |= conf_modules();

            /* Register UA event handler */
            err |= uag_event_register(
                Marshal.GetFunctionPointerForDelegate(ua_event_handler_instance),
                IntPtr.Zero);

            initiated = true;
            return err;
        }
        
        private static object syncLock = new object();

        private static bool initiated = false;

        public static bool IsInitiated()
        {
            return initiated;
        }

        public static bool Startup()
        {
            if (initiated)
            {
                Console.WriteLine("Init: Baresip already initiated?");
                return false;
            }

            /*
             * Initialize the libre state (mod_init is implicitly called)
             */

            /* main init routine */
            int err = libre_init(); // enter onload and init libre
            if (err != 0)
            {
                return false;
            }

            /* initialize modules */
            mod_init();

#if __ANDROID__
            log_enable_debug(true);

#endif
            /* initialize baresip */
            if (conf_home != null)
            {
                conf_path_set(Marshal.StringToHGlobalAuto(conf_home));
            }
            
            loghandler_st.h = Marshal.GetFunctionPointerForDelegate(log_handler_instance);
            int num = Marshal.SizeOf(loghandler_st);
            IntPtr ptr = Marshal.AllocCoTaskMem(num);
            Marshal.StructureToPtr(loghandler_st, ptr, true); 
            log_register_handler(ptr); //create new pointer

            /*  create Baresip-config 
             * as we compiled module_app into baresip, we have to read our config files ourselfes
             */
            err = conf_configure();
            if (err != 0)
            {
                return false;
            }

            err = baresip_init(conf_config(), false);
            if (err != 0)
            {
                return false;
            }
            
            var sounds_path = conf_home + "/sounds";
            play_set_path(baresip_player(), Marshal.StringToHGlobalAuto(sounds_path));

            /* start */
            err = UAStart();

            _startBaresipMainLoop();

            if (CAMERA_FPS_MEASURE)
            {
                StartAndroidCameraFpsMeasure();
            }

            return true;
        }

        /* Allcoates the UA */
        public static void UAAlloc(string account_str)
        {
            if (account_str == null)
            {
                return;
            }

#if __ANDROID__
            re_thread_enter();
#endif
            ua_alloc(IntPtr.Zero, account_str);
#if __ANDROID__
            re_thread_leave();
#endif
        }

        
        public static void Register()
        {
            shouldRegister = true;
            ThreadPool.QueueUserWorkItem(obj =>
            {
                if (!shouldRegister)
                {
                    return;
                }

                re_thread_enter();
                var reg = _is_registered();
                if (!reg)
                {
                    ua_register(uag_current());
                }

                re_thread_leave();
            });
        }

        public static void Unregister()
        {
            shouldRegister = false;
            ThreadPool.QueueUserWorkItem(obj =>
            {
                if (shouldRegister)
                {
                    return;
                }

                re_thread_enter();
                var reg = _is_registered();

                if (reg)
                {
                    ua_unregister(uag_current());
                }

                re_thread_leave();
            });
        }

        private static bool shouldRegister = true;

        public static bool Registered()
        {
            re_thread_enter();
            var reg = _is_registered();
            re_thread_leave();
            return reg;
        }

        public static bool Callactive()
        {
            re_thread_enter();
            var active = _callactive();
            re_thread_leave();
            return active;
        }

        public static void Hangup(BaresipCall call = null)
        {
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }

            ThreadPool.QueueUserWorkItem(obj =>
            {
                re_thread_enter();
                ua_hangup(uag_current(), callptr, 486, "Busy Here");
                re_thread_leave();
            });
        }

        public static void Answer(BaresipCall call = null)
        {
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }

            ThreadPool.QueueUserWorkItem(obj =>
            {
                re_thread_enter();
                ua_answer(uag_current(), callptr);
                re_thread_leave();
            });
        }

        public static void Dial(string target, string opt_param = null)
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                re_thread_enter();
                var err = ua_connect(uag_current(), IntPtr.Zero, null, target, opt_param, vidmode.VIDMODE_ON);

                // fake a fake progress-event, so that the call chalk is created in reactnative in every case,
                // even if it was not provoked since the target could not be reached
                if (err == 0)
                {
                    var callptr = ua_call(uag_current());
                    
                    ThreadPool.QueueUserWorkItem(obj2 =>
                    {
                        re_thread_enter();
                        
                        var otheruri = "";
                        var otheruri_uapart = call_peeruri(callptr);
                        if (otheruri_uapart != IntPtr.Zero)
                        {
                            otheruri = Marshal.PtrToStringAnsi(otheruri_uapart);
                        }
                        
                        ua_event_handler(uag_current(), UA_Event.UA_EVENT_CALL_PROGRESS, callptr,
                            otheruri, IntPtr.Zero);
                        re_thread_leave();
                    });
                }

                re_thread_leave();
            });
        }

        public static void AudioMute(bool muted, BaresipCall call = null)
        {
            re_thread_enter();

            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            var audio = _get_audio(callptr);
            if (audio != IntPtr.Zero)
            {
                audio_mute(audio, muted);
            }

            re_thread_leave();
        }

        public static void VideoMute(bool muted, BaresipCall call = null)
        {
            re_thread_enter();

            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            var video = _get_video(callptr);

            if (video != IntPtr.Zero)
            {
                video_mute(video, muted);
            }

            re_thread_leave();
        }

        public static void SendDTMF160ms(char digit, BaresipCall call = null)
        {
            re_thread_enter();
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            if (callptr != IntPtr.Zero)
            {
                call_send_digit(callptr, digit);
            }
            re_thread_leave();

            ThreadPool.QueueUserWorkItem(obj =>
            {
                Thread.Sleep(160); //We should send a RELEASE after 160ms in order to stop DTMF-tone
                re_thread_enter();
                call_send_digit(callptr, KEYCODE_REL);
                re_thread_leave();
            });
        }

        public static void Hold(bool hold, BaresipCall call = null)
        {
            re_thread_enter();

            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            if (callptr != IntPtr.Zero)
            {
                call_hold(callptr, hold);
            }

            re_thread_leave();
        }

        public static void StopAudio(BaresipCall call = null)
        {
            re_thread_enter();
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            if (callptr != IntPtr.Zero)
            {
                Console.WriteLine("audio stop");
                audio_stop(_get_audio(callptr));
            }
            re_thread_leave();
        }

        public static void StartAudio(BaresipCall call = null)
        {
            re_thread_enter();
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }
            if (callptr != IntPtr.Zero)
            {
                Console.WriteLine("audio start");
                audio_start(_get_audio(callptr));
            }
            re_thread_leave();
        }

        public static void Transfer(string target, BaresipCall call = null)
        {
            re_thread_enter();
            IntPtr callptr = IntPtr.Zero;
            if (call != null)
            {
                callptr = call.BaresipCallPtr;
            }
            else
            {
                callptr = _get_call();
            }

            if (callptr != IntPtr.Zero)
            {
                call_transfer(callptr, target);
            }

            re_thread_leave();
        }

        private enum vidmode
        {
            VIDMODE_OFF,
            VIDMODE_ON
        }

        private enum vidorient
        {
            VIDORIENT_PORTRAIT,
            VIDORIENT_PORTRAIT_UPSIDEDOWN,
            VIDORIENT_LANDSCAPE_LEFT,
            VIDORIENT_LANDSCAPE_RIGHT
        }

        public static void SetVideoEnabled(bool enable)
        {
            re_thread_enter();
            re_thread_leave();
        }
    }
}
