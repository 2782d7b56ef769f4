/*
 * Drives one SIP softphone account through the baresip wrapper, leaving UI, ringer and config file
 * work to subclasses through abstract hooks. Init must run first, since it creates the call
 * collections, the random source and the push handler that later methods use. The account comes
 * from the settings XML at Startup or from the web service in DownloadServerDevice, is written
 * back to the settings, turned into a SipAccount, and passed to InitSipClient, which starts
 * baresip and push registration. Baresip stack events then feed NewCall, CallConnected and
 * CallEnded, which keep ActiveCalls and ActiveCallMap in step under a lock on ActiveCalls and
 * recompute CurrentCall after each change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Json;
using System.Net;
using System.Linq;

namespace GarneMex.SoftphoneManager {
	public abstract class SoftphoneHandler : BaseThread {
        /// <summary>
        /// When false, Init does not subscribe to web call events and Startup returns at once, so
        /// no stored device is loaded.
        /// </summary>
        public static bool ShouldInit = true;
		protected static string personal = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
		/// <summary>
		/// Baresip configuration home under the user's personal folder; SetupBaresip hands it to
		/// the wrapper after WriteConfig.
		/// </summary>
		protected static string home = personal + "/baresip";
		protected static string config_path = home + "/config";
		/// <summary>
		/// Created in Init; StartCall draws the NS_id suffix from it.
		/// </summary>
		private Random random;
        protected bool is_init;
        protected bool has_started;
        /// <summary>
        /// Set once a download returns a non-null response, so DownloadServerDevice(true) then
        /// skips the request while DownloadServerDevice(false) always requests.
        /// </summary>
        protected bool server_dev_loaded;
        /// <summary>
        /// Checked in the download path so that InitAbstract runs there only while this flag is
        /// false.
        /// </summary>
        public bool is_init_abstract;
        public SoftphoneDevice MySoftphoneDevice;
        public SoftphoneCall CurrentCall;
        public List<SoftphoneCall> ActiveCalls;
        /// <summary>
        /// Keyed by baresip Callid and kept in step with ActiveCalls; NewCall and CallEnded change
        /// both together under lock(ActiveCalls).
        /// </summary>
        public Dictionary<string, SoftphoneCall> ActiveCallMap;
        public Wx3PushAPI.Wx3PushHandler pushapi;

        public string IOSVoipPushToken;

        public abstract void InitAbstract();
        public abstract void InitSIPClientAbstract();
        public abstract void AnswerCallAbstract(SoftphoneCall call);
        public abstract void HangupCallAbstract(SoftphoneCall call);
        public abstract void SetCallPopup(SoftphoneCall call);
        public abstract void SetRegistered(string state, string text);
        abstract protected void UpdateNotificationBarAbstract();
        abstract protected void WriteConfig();
		abstract protected void StopRinger();
		abstract protected void HasSoftphone (bool yes);
        abstract protected void CurrentCallUpdated(SoftphoneCall oldCall);
        abstract protected void IncomingCallAbstract(SoftphoneCall call);
        abstract protected void OutgoingCallAbstract(SoftphoneCall call);
        abstract protected void CallConnectedAbstract(SoftphoneCall call);
        abstract protected void CallEndedAbstract(SoftphoneCall call);
        abstract protected void MissedCallAbstract(SoftphoneCall call);
        abstract protected void CallPausedAbstract(SoftphoneCall call);
        abstract protected void CallResumedAbstract(SoftphoneCall call);

        public void Init()
        {
            random = new Random();
            // Set on the static wrapper here so it is in place before InitBaresip starts the
            // stack.
            baresipdotnet.Baresip.useragent = ProgramManager.MainHandler.GetStringByKeyName("mobile_softphone");
            pushapi = new Wx3PushAPI.Wx3PushHandler();
            ActiveCalls = new List<SoftphoneCall>();
            ActiveCallMap = new Dictionary<string, SoftphoneCall>();

            if (ShouldInit)
            {
                ProgramManager.CallHandler.WebCallEvent += WebCallUpdated; ;
                is_init = true;
            }
        }
         
        public void Startup() { // not async
            if (!ShouldInit) { return; }

            // The lock together with has_started makes LoadLocalDevice run once even if Startup is
            // called again or from several threads.
            lock (baresip_locker) {
				if (has_started) {return;}
				has_started = true;
                LoadLocalDevice();
            }
        }
        
        public override void RunThread() {
             
        }

		/// <summary>
		/// Builds the SIP account for a device, using the device name as both user and auth user.
		/// Example: rtp_encryption true gives transport tls on tlsbindport and leaves mediaenc as
		/// the new account has it; false gives tcp on bindport with mediaenc null.
		/// </summary>
		public baresipdotnet.SipAccount AccountFromDevice(SoftphoneDevice dev)
		{
			baresipdotnet.SipAccount s_account = new baresipdotnet.SipAccount ();

			s_account.sip_user = dev.name;
			s_account.sip_authuser = dev.name;

			// Blocking DNS lookup on every call; the first returned address becomes the SIP
			// domain, so the account carries an IP address rather than the host name.
			IPAddress[] addresslist = Dns.GetHostAddresses (ProgramManager.GetHostNameFromWsUrl ());
			s_account.sip_domain = addresslist [0].ToString ();
			s_account.sip_domain_port = dev.rtp_encryption ? dev.tlsbindport : dev.bindport;
			s_account.sip_domain_transport = dev.rtp_encryption ? "tls" : "tcp";
			s_account.mediaenc = !dev.rtp_encryption ? null : s_account.mediaenc;


			s_account.sip_password = dev.secret;
			return s_account;
		}

        /// <summary>
        /// Does nothing until both the push handler and a device exist; the result of ActivatePush
        /// is not used.
        /// </summary>
        public void UpdatePushToken(string token)
        {
            if (pushapi != null && MySoftphoneDevice != null)
            {
                pushapi.token = token;
                bool ret = pushapi.ActivatePush();
            }
        }

        /// <summary>
        /// Fills every push handler field from the account and the app, then activates. The push
        /// URL removes UrlLocation from WsUrl, so a WsUrl of base + UrlLocation becomes base +
        /// "/pushapi/handler.php".
        /// </summary>
        void InitPushapi(baresipdotnet.SipAccount account)
        {
            if (pushapi != null && account != null)
            {
                pushapi.platform = baresipdotnet.Baresip.GetPlatform();
                pushapi.uuid = baresipdotnet.Baresip.GetUUID();
                pushapi.sip_user = account.sip_user;
                pushapi.sip_domain = account.sip_domain;
                pushapi.sip_password = account.sip_password;
                pushapi.variant = ProgramManager.MainHandler.GetAppVariant();
                pushapi.push_url = ProgramManager.WsUrl.Replace(ProgramManager.UrlLocation, "") + "/pushapi/handler.php";
                pushapi.token = ProgramManager.PushToken;
                bool ret = pushapi.ActivatePush();
            }
        }

        /// <summary>
        /// Rebuilds the same fields InitPushapi sets, from the current device, before deactivating,
        /// so the request names the registration by the device's present name and secret; without a
        /// device nothing is sent.
        /// </summary>
        public void StopPushapi()
        {
            if (MySoftphoneDevice != null)
            {
                baresipdotnet.SipAccount account = AccountFromDevice(MySoftphoneDevice);
                pushapi.platform = baresipdotnet.Baresip.GetPlatform();
                pushapi.uuid = baresipdotnet.Baresip.GetUUID();
                pushapi.sip_user = account.sip_user;
                pushapi.sip_domain = account.sip_domain;
                pushapi.sip_password = account.sip_password;
                pushapi.variant = ProgramManager.MainHandler.GetAppVariant();
                pushapi.push_url = ProgramManager.WsUrl.Replace(ProgramManager.UrlLocation, "") + "/pushapi/handler.php";                
                pushapi.token = ProgramManager.PushToken;
                pushapi.DeactivatePush();
            }
        }

        /// <summary>
        /// Compares the string forms of the two derived accounts, so any difference ToString
        /// exposes counts; both sides repeat the DNS lookup.
        /// </summary>
        public bool AccountNeedsReload(SoftphoneDevice oldDevice, SoftphoneDevice newDevice)
        {
            baresipdotnet.SipAccount oldAccount = AccountFromDevice(oldDevice);
            baresipdotnet.SipAccount newAccount = AccountFromDevice(newDevice);
            if (oldAccount.ToString() != newAccount.ToString())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the stored device only; when one is present the platform layer is initialized
        /// before HasSoftphone(true) is reported.
        /// </summary>
        public void LoadLocalDevice()
        {
			MySoftphoneDevice = GetMyXMLDevice();
			if (MySoftphoneDevice != null) {
				InitAbstract ();
                HasSoftphone(true);
            } else
            {
                HasSoftphone(false);
            }
        }

        /// <summary>
        /// Requests the mobile device record asynchronously; every outcome is handled in the
        /// callback, which runs when the web service completes. The outer catches cover only
        /// failures while starting the request.
        /// </summary>
        public void DownloadServerDevice(bool do_loaded_check)
        {
            try
            {
                // With the check on, a download that already succeeded is not repeated.
                if (do_loaded_check && server_dev_loaded) { return; }
                ProgramManager.WebService.Beginget_webrtc_device(ProgramManager.Extension, "{\"get_MOBILE_device\":\"yes\"}", delegate (IAsyncResult ar)
                {
                    try
                    {
                        string result = ProgramManager.WebService.Endget_webrtc_device(ar);
                        // A null result leaves server_dev_loaded false, so a later checked call
                        // tries again.
                        if (result != null)
                        {
                            server_dev_loaded = true;
                            JsonValue json = JsonValue.Parse(result);
                            // A non-empty array means the server has a device, and only its first
                            // element is used.
                            if (json.JsonType == JsonType.Array && json.Count > 0)
                            {
                                // Parses the string form of the first element again to get the
                                // object whose keys UpdateInfo reads.
                                JsonValue device = JsonValue.Parse(ProgramManager.ParseJsonValue(json[0]));
                                if (MySoftphoneDevice != null)
                                {
                                    string str = MySoftphoneDevice.name;
                                    MySoftphoneDevice.UpdateInfo(device);
                                    // A changed name means the stored account and the server
                                    // account differ: push is deactivated and the user warned, but
                                    // the new data is still saved and started below.
                                    if (str != MySoftphoneDevice.name)
                                    {
                                        StopPushapi();
                                        ProgramManager.MainHandler.ShowErrorMessage("Account mismatch", "User stored account do not match downloaded account");
                                    }
                                    SetMyXMLDevice(MySoftphoneDevice);

                                    // Runs on every successful download while a local device
                                    // exists, even when UpdateInfo skipped an identical record;
                                    // once the stack runs, InitBaresip only registers again if
                                    // registration was lost.
                                    InitSipClient(AccountFromDevice(MySoftphoneDevice));
                                }
                                else
                                {
                                    SoftphoneDevice newdev = new SoftphoneDevice(device);
                                    SetMyXMLDevice(newdev);
                                    MySoftphoneDevice = newdev;
                                    // Skipped when is_init_abstract is already true.
                                    if (!is_init_abstract)
                                    {
                                        InitAbstract();
                                    }
                                    InitSipClient(AccountFromDevice(newdev));
                                    HasSoftphone(true);
                                }
                            }
                            else if (MySoftphoneDevice != null)
                            {
                                // The server has no device while one is stored locally: Stop
                                // unregisters and clears it, the UI is told, and the stored copy
                                // is removed so the next Startup loads nothing.
                                Stop();
                                HasSoftphone(false);
                                DeleteMyXMLDevice();

                                ProgramManager.MainHandler.ShowErrorMessage("Account not found", "User had stored softphone account but failed to find an account on server");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ProgramManager.ReportException("get_webrtc_deviceCompleted", e, true);
                    }
                }, null);
            } catch (WebException e)
            {
                ProgramManager.ReportException("SoftphoneHandler -> DownloadServerDevices", e, true);
            } catch (Exception e)
            {
                ProgramManager.ReportException("SoftphoneHandler -> DownloadServerDevices", e, true);
            }
        }

		public void DeleteMyXMLDevice()
		{
			// Every write to SettingsXML in this class holds the WritingSettings monitor; the
			// finally releases it on the early return as well.
			Monitor.Enter(ProgramManager.WritingSettings);
			try
			{
				if (!ProgramManager.SettingsXML.HasElement("Softphone")) {
					return;
				}

				if (ProgramManager.SettingsXML.Element("Softphone").HasElement ("MySoftphoneDevice")) {
					ProgramManager.SettingsXML.Element ("Softphone").Element ("MySoftphoneDevice").Remove ();
				}
				ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath);
			}
			catch (Exception e)
			{
				ProgramManager.ReportException ("DeleteMyXMLDevice", e, true);
			}
			finally
			{
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Replaces any stored device element with one built from dev and saves the file; the
		/// attribute names match what the SoftphoneDevice XML constructor reads.
		/// </summary>
		public void SetMyXMLDevice(SoftphoneDevice dev)
		{
            Console.WriteLine("SetXMLSetting");
			Monitor.Enter(ProgramManager.WritingSettings);
			try
			{
                if (!ProgramManager.SettingsXML.HasElement("Softphone")) {
                    ProgramManager.SettingsXML.AddElement(new XMLElement("Softphone"));
                    // A missing Softphone element is created and saved at once, so the file is
                    // written twice in that case.
                    ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath);
                }

                if (ProgramManager.SettingsXML.Element("Softphone").HasElement("MySoftphoneDevice")) {
					ProgramManager.SettingsXML.Element ("Softphone").Element ("MySoftphoneDevice").Remove ();
				}

				XMLElement device = new XMLElement ("MySoftphoneDevice");
				device.AddAttribute ("realm", dev.realm);
				device.AddAttribute ("bindport", dev.bindport);
				device.AddAttribute ("tlsbindport", dev.tlsbindport);
                device.AddAttribute("websocket_port", dev.websocket_port);
                device.AddAttribute("websocketsecure_port", dev.websocketsecure_port);
                device.AddAttribute ("name", dev.name);
				device.AddAttribute ("secret", dev.secret);
				device.AddAttribute ("description", dev.description);
				device.AddAttribute ("dialto_disabled", dev.dialto_disabled);
				device.AddAttribute ("has_video", dev.has_video);
				device.AddAttribute ("has_intercom", dev.has_intercom);
				device.AddAttribute ("is_ns", dev.is_ns);
				device.AddAttribute ("rtp_encryption", dev.rtp_encryption);
				ProgramManager.SettingsXML.Element ("Softphone").AddElement (device);
				ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath);
            }
            catch (Exception e)
			{
				ProgramManager.ReportException ("SetMyXMLDevice", e, true);
			}
			finally
			{
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Reads without taking the WritingSettings monitor and returns null when either element is
		/// absent.
		/// </summary>
		public SoftphoneDevice GetMyXMLDevice()
		{
			SoftphoneDevice dev = null;
			if (ProgramManager.SettingsXML.HasElement ("Softphone")) {
				if (ProgramManager.SettingsXML.Element ("Softphone").HasElement ("MySoftphoneDevice")) {
					XMLElement device = ProgramManager.SettingsXML.Element ("Softphone").Element ("MySoftphoneDevice");
					dev = new SoftphoneDevice (device);
				}
			}
			return dev;
		}

		/// <summary>
		/// A missing Softphone element or a missing is_active attribute counts as active.
		/// </summary>
		public bool GetSoftphoneActive()
		{
			if (ProgramManager.SettingsXML.HasElement("Softphone")) {
				XMLElement device = ProgramManager.SettingsXML.Element("Softphone");
				if (device.HasAttribute("is_active")) {
					return device.Attribute ("is_active").Value () == "yes";
				} 
			}
			return true;
		}
        
        public void SetSoftphoneActive(bool active)
        {
            ProgramManager.PageSettings.SetXMLSetting("Softphone", "is_active", (active ? "yes" : "no"), false);
        }
        
        /// <summary>
        /// Reads the stored has_video attribute and needs the exact text "true"; anything else, or
        /// no stored device, gives false.
        /// </summary>
        public bool GetVideoActive()
		{
			if (ProgramManager.SettingsXML.HasElement("Softphone") && ProgramManager.SettingsXML.Element("Softphone").HasElement("MySoftphoneDevice")) 
			{
				XMLElement myDevice = ProgramManager.SettingsXML.Element("Softphone").Element("MySoftphoneDevice");
				if (myDevice.HasAttribute("has_video"))
				{
					return myDevice.Attribute("has_video").Value().Equals("true");
				}
			}
			return false;
		}

		/// <summary>
		/// WriteConfig runs before conf_home is set and the event and log callbacks are attached,
		/// so the config is on disk when the stack starts.
		/// </summary>
		protected void SetupBaresip()
		{
			WriteConfig ();
			baresipdotnet.Baresip.conf_home = home;
			baresipdotnet.Baresip.StackEventCb = HandleStackEvent;
			baresipdotnet.Baresip.LogMessageCb = HandleLogMessage;
		}

		/// <summary>
		/// Does nothing for a null account or a deactivated softphone. The order is config and
		/// callbacks first, then platform setup, then stack start and registration, then video,
		/// then push registration.
		/// </summary>
		protected void InitSipClient(baresipdotnet.SipAccount account)
		{
            if (account != null && GetSoftphoneActive())
            {
                try
                {
					SetupBaresip ();
					InitSIPClientAbstract ();

					InitBaresip (account);

					if (GetVideoActive()) 
					{
						baresipdotnet.Baresip.SetVideoEnabled(true);
					}

					// Push activation runs on its own thread so its network request does not hold
					// up the caller; its exceptions are caught there because the outer try does
					// not cover that thread.
					Thread thread = ProgramManager.ThreadHandler.CreateThread(() =>
					{
						try
						{
							InitPushapi(account);
						}
						catch (Exception ex)
						{
							ProgramManager.ReportException("InitSipClient -> InitPushapi", ex, true);
						}
					});
					thread.Start();
				}
                catch (Exception e)
                {
					ProgramManager.ReportException("InitSipClient", e, true);
                }
            }
		}

		/// <summary>
		/// The first call starts the stack, allocates the user agent from the account string and
		/// registers. Later calls ignore the account and only register again if registration has
		/// been lost.
		/// </summary>
		protected void InitBaresip(baresipdotnet.SipAccount account)
		{
			if (!baresipdotnet.Baresip.IsInitiated())
			{
				baresipdotnet.Baresip.Startup ();
                string account_string = account.GetAccountString();
                Console.WriteLine("UAAlloc");
				baresipdotnet.Baresip.UAAlloc (account_string);
				baresipdotnet.Baresip.Register ();
			}
			else 
			{
                if (!baresipdotnet.Baresip.Registered())
                {
                    baresipdotnet.Baresip.Register();
                }
            }
		}

        public bool ShouldUseSoftphone()
        {
            XMLAttribute setting = ProgramManager.PageSettings.GetXMLSetting("Softphone", "use_as_outgoing");
            bool use_as_default = setting == null ? true : setting.Value() == "yes"; //true is default if not found
            return (MySoftphoneDevice != null && GetSoftphoneActive() && use_as_default);
        }

        /// <summary>
        /// Subclasses return true to handle the dial themselves; StartCall then stops unless
        /// forceDial is set.
        /// </summary>
        public virtual bool PreDial(string target) { return false; }

		/// <summary>
		/// Dials target as a SIP URI on the account's domain and port, with an NS_id tag that
		/// GetWebCallBasedOnSoftphoneCall later uses to match a web call.
		/// </summary>
		public void StartCall(string target, bool forceDial = false)
		{
            if (!forceDial && PreDial(target)) return;
            
			DateTime utcNow = DateTime.UtcNow;
            long timestamp = ((DateTimeOffset)utcNow).ToUnixTimeSeconds();
            int rand = random.Next(100000000, 999999999);
			// NS_id is Unix seconds followed by a nine-digit random number; e.g. 1000 and
			// 123456789 give "1000123456789".
			string nsid = timestamp.ToString() + rand.ToString();
			baresipdotnet.SipAccount account = AccountFromDevice(MySoftphoneDevice);
			// Example: target "201" becomes "sip:201@" + domain + ":" + port + ";NS_id=" + nsid.
			target = "sip:" + target + "@" + account.sip_domain + ":" + account.sip_domain_port + ";NS_id=" + nsid;
            // With a call already current, a connected call is put on hold first and the new call
            // is dialed only if the current call is then paused; in any other state nothing is
            // dialed.
            if (CurrentCall == null)
            {
                baresipdotnet.Baresip.Dial(target);
            }
            else
            {
                if (CurrentCall.GetState() == SoftphoneCallState.Connected)
                {
                    ToggleHold(CurrentCall);
                }
                if (CurrentCall.GetState() == SoftphoneCallState.Paused)
                {
                    baresipdotnet.Baresip.Dial(target);
                }
            }
		}

		public void HandleLogMessage(baresipdotnet.Baresip.log_level level, string message)
		{
			ThreadPool.QueueUserWorkItem (delegate {
			});
		}

		/// <summary>
		/// Maps stack events to registration display states and to call tracking; events not listed
		/// are ignored.
		/// </summary>
		protected void HandleStackEvent(baresipdotnet.Baresip.UA_Event ev, baresipdotnet.BaresipCall call)
		{
            string ev_string = ev.ToString();
            Console.WriteLine("HandleStackEvent: " + ev_string);
            switch (ev)
			{
			    case baresipdotnet.Baresip.UA_Event.UA_EVENT_REGISTERING:
                    SetRegistered("yellow", "connecting");
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_UNREGISTERING:
					SetRegistered("red", "disconnected");
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_REGISTER_OK:
					// The state shown follows Registered() rather than the event alone, so a
					// REGISTER_OK without a live registration still shows disconnected.
					if (baresipdotnet.Baresip.Registered ()) {
						SetRegistered("green", "connected");
					} else {
						SetRegistered("red", "disconnected");

					}
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_REGISTER_FAIL:
					if (baresipdotnet.Baresip.Registered ()) {
						SetRegistered("green", "failed_to_disconnect");
					} else {
						SetRegistered("red", "failed_to_connect");
					}
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_CALL_PROGRESS:
					// Progress and ringing both go through NewCall as outgoing; NewCall reuses an
					// existing entry by Callid, so repeated events only refresh it.
					NewCall (call, false);
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_CALL_RINGING:
					NewCall (call, false);
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_CALL_INCOMING:
					// A new incoming call is only taken when no call is current; otherwise it is
					// hung up at once.
					if (CurrentCall != null) {
						baresipdotnet.Baresip.Hangup (call);
					} else {
						NewCall (call, true);
					}

					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_CALL_ESTABLISHED:
					CallConnected(call);
					break;
				case baresipdotnet.Baresip.UA_Event.UA_EVENT_CALL_CLOSED:
					CallEnded(call);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Marks the thread stopped, unregisters when a device is loaded and drops the device, so
		/// ShouldUseSoftphone and the push methods then treat the softphone as absent.
		/// </summary>
		public void Stop()
		{
            Stopped = true;
			if (MySoftphoneDevice != null) {
				baresipdotnet.Baresip.Unregister();
            }
            MySoftphoneDevice = null;
		}

        /// <summary>
        /// Oldest tracked call in insertion order, or null when none is tracked.
        /// </summary>
        public SoftphoneCall GetFirstCall()
        {
            lock (ActiveCalls)
            {
                if (ActiveCalls.Count > 0)
                {
                    return ActiveCalls[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Chooses the unended call with the highest SoftphoneCallState number. The search starts
        /// from the previous CurrentCall rather than from null, so on a tie the existing choice
        /// stays; only an empty list clears it.
        /// </summary>
        public void UpdateCurrentCall()
        {
            SoftphoneCall oldCurrentCall = CurrentCall;
            lock (ActiveCalls)
            {
                if (ActiveCalls.Count == 0)
                {
                    CurrentCall = null;
                }
                else
                {
                    foreach (SoftphoneCall sc in ActiveCalls)
                    {
                        if (!sc.Ended.HasValue)
                        {
                            if (CurrentCall == null)
                            {
                                CurrentCall = sc;
                            }
                            else
                            {
                                int sc_state = (int)sc.GetState();
                                int cc_state = (int)CurrentCall.GetState();
                                if (sc_state > cc_state)
                                {
                                    CurrentCall = sc;
                                }
                            }
                        }
                    }
                }
            }

            // Subclasses are told on every recompute, but the notification bar is refreshed only
            // when the chosen call changed.
            CurrentCallUpdated(oldCurrentCall);
            if (oldCurrentCall != CurrentCall) { UpdateNotificationBarAbstract(); }
        }
        
		/// <summary>
		/// Registers a baresip call by Callid or refreshes the existing entry with the new
		/// BaseCall; Incoming is fixed when the entry is first created.
		/// </summary>
		public void NewCall(baresipdotnet.BaresipCall call, bool incoming)
		{
			SoftphoneCall newCall = null;
            lock (ActiveCalls)
            {
                if (!ActiveCallMap.TryGetValue(call.Callid, out newCall))
                {
                    newCall = new SoftphoneCall(call);
                    newCall.Incoming = incoming;
                    ActiveCallMap.Add(call.Callid, newCall);
                    ActiveCalls.Add(newCall);
                }
                else
                {
                    newCall.BaseCall = call;
                    newCall.Invalidate();
                }
            }

            // CurrentCall is recomputed before the incoming or outgoing hook, so the hook sees the
            // updated choice.
            UpdateCurrentCall();
            if (incoming)
            {
                IncomingCallAbstract(newCall);
            }
            else
            {
                OutgoingCallAbstract(newCall);
            }
		}

        public void CallConnected(baresipdotnet.BaresipCall call)
        {
            SoftphoneCall sc = null;
            // Looked up without the ActiveCalls lock. An unknown call is registered as outgoing
            // first; if it still cannot be found the error is reported and the hook receives null.
            if (ActiveCallMap.TryGetValue(call.Callid, out sc))
            {
                sc.BaseCall = call;
                sc.SetAnswered();
            }
            else
            {
                NewCall(call, false);
                if (ActiveCallMap.TryGetValue(call.Callid, out sc))
                {
                    sc.SetAnswered();
                }
                else
                {
                    ProgramManager.ReportException("SoftphoneHandler -> CallConnected", new Exception("Trying to CONNECT call that don't exist."), true);
                }
            }
            UpdateCurrentCall();
            CallConnectedAbstract(sc);
        }

        /// <summary>
        /// Marks the call ended and removes it from both collections; an incoming call with no
        /// Answered value goes to AddMissedCall. The end hook runs even when the call was unknown,
        /// receiving null.
        /// </summary>
        public void CallEnded(baresipdotnet.BaresipCall call)
        {
            SoftphoneCall sc = null;
            lock (ActiveCalls)
            {
                if (ActiveCallMap.TryGetValue(call.Callid, out sc))
                {
                    sc.SetEnded();
                    ActiveCallMap.Remove(call.Callid);
                    ActiveCalls.Remove(sc);
                    if (sc.Incoming)
                    {
                        if (!sc.Answered.HasValue)
                        {
                            AddMissedCall(sc);
                        }
                    }
                }
            }
            CallEndedAbstract(sc);

            UpdateCurrentCall();
            // After the end, a paused remaining call is resumed and shown, a still-ringing
            // incoming call gets its popup again, and otherwise the popup is cleared.
            if (CurrentCall != null && CurrentCall.GetState() == SoftphoneCallState.Paused)
            {
                ToggleHold(CurrentCall);
                SetCallPopup(CurrentCall);
            }
            else if (CurrentCall != null && CurrentCall.Incoming && CurrentCall.GetState() == SoftphoneCallState.Ringing)
            {
                IncomingCallAbstract(CurrentCall); // If there is still ringing (incoming) calls pending open the popup for them.
            }
            else
            {
                SetCallPopup(null);
            }
        }

        public void AddMissedCall(SoftphoneCall sc)
        {
            MissedCallAbstract(sc);
        }

        /// <summary>
        /// Storing is_active as no makes later InitSipClient calls return early until
        /// ActivateSoftphone runs.
        /// </summary>
        public void DeactivateSoftphone()
        {
            if (baresipdotnet.Baresip.Registered()) { baresipdotnet.Baresip.Unregister(); }
            SetSoftphoneActive(false);
            StopPushapi();
        }

        public void ActivateSoftphone()
        {
            // The flag is stored first because InitSipClient, reached from the download callback,
            // checks it; passing false forces a fresh download.
            SetSoftphoneActive(true);
            DownloadServerDevice(false); // Should call InitSipClient from there
        }

        /// <summary>
        /// Matches the NS_id stored on the baresip call against the web call's WebRTC id; null or
        /// empty ids never match.
        /// </summary>
        public SoftphoneCall GetSofphoneCallBasedOnWebCall(GarneMex.Calls.WebCall webCall)
        {
            if (webCall.WebrtcCallid == null)
            {
                return null;
            }
            lock (ActiveCalls)
            {
                foreach (SoftphoneCall sc in ActiveCalls)
                {
                    if (sc.BaseCall.NSId != null && sc.BaseCall.NSId != "" && sc.BaseCall.NSId == webCall.WebrtcCallid)
                    {
                        return sc;
                    }
                }
            }
            return null;
        }

        public GarneMex.Calls.WebCall GetWebCallBasedOnSoftphoneCall(SoftphoneCall softphoneCall)
        {
            if (softphoneCall.BaseCall.NSId == null || softphoneCall.BaseCall.NSId == "")
            {
                return null;
            }
            lock (ProgramManager.CallHandler.ActiveCalls)
            {
                foreach (GarneMex.Calls.WebCall wc in ProgramManager.CallHandler.ActiveCalls)
                {
                    if (wc.WebrtcCallid != null && wc.WebrtcCallid != "" && softphoneCall.BaseCall.NSId == wc.WebrtcCallid)
                    {
                        return wc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Handler for the call handler's web call events, subscribed in Init; it only refreshes
        /// the linked softphone call.
        /// </summary>
        public void WebCallUpdated(GarneMex.Calls.WebCall webCall)
        {
            SoftphoneCall sc = GetSofphoneCallBasedOnWebCall(webCall);
            if (sc != null)
            {
                sc.Invalidate(); // For basecall update
            }
        }

        /// <summary>
        /// Null or ended calls are ignored; the ringer stops before the answer is sent.
        /// </summary>
        public void AnswerCall(SoftphoneCall call)
        {
            if (call != null && !call.Ended.HasValue)
            {
                StopRinger();
                baresipdotnet.Baresip.Answer(call.BaseCall);
            }
        }

        public void HangupCall(SoftphoneCall call)
        {
            if (call != null && !call.Ended.HasValue)
            {
                StopRinger();
                baresipdotnet.Baresip.Hangup(call.BaseCall);
            }
        }

        /// <summary>
        /// Only the first character is sent as a tone, but the whole string is appended to
        /// DTMFSent; e.g. "12" sends '1' and appends "12". An empty string does nothing.
        /// </summary>
        public void SendDTMF(SoftphoneCall call, string n)
        {
            if (n != "")
            {
                baresipdotnet.Baresip.SendDTMF160ms(n[0], call.BaseCall);
                call.DTMFSent += n;
                call.Invalidate();
            }
        }

        public void ToggleMic(SoftphoneCall call)
        {
            // The wrapper gets the new mute state first, then the flag is flipped to match it.
            baresipdotnet.Baresip.AudioMute(!call.AudioMute, call.BaseCall);
            call.AudioMute = !call.AudioMute;
            call.Invalidate();
        }

        /// <summary>
        /// Resuming a call while a different current call is connected first holds that call.
        /// Paused false means Hold(true), putting the call on hold after CallPausedAbstract; Paused
        /// true means release, followed by CallResumedAbstract. The flag flips last and CurrentCall
        /// is recomputed.
        /// </summary>
        public void ToggleHold(SoftphoneCall call)
        {
            if (call.Paused && call != CurrentCall && CurrentCall != null && CurrentCall.GetState() == SoftphoneCallState.Connected)
            {
                baresipdotnet.Baresip.Hold(true, CurrentCall.BaseCall);
                CurrentCall.Paused = true;
                CallPausedAbstract(CurrentCall);
            }

            if (!call.Paused)
            {
                CallPausedAbstract(call);
            }
            baresipdotnet.Baresip.Hold(!call.Paused, call.BaseCall);
            if (call.Paused)
            {
                CallResumedAbstract(call);
            }
            call.Paused = !call.Paused;
            call.Invalidate();

            UpdateCurrentCall();
        }

        /// <summary>
        /// Switches the linked web call into transfer mode; returns false when no web call shares
        /// the NS_id.
        /// </summary>
        public bool StartTransfer(SoftphoneCall call)
        {
            GarneMex.Calls.WebCall webCall = GetWebCallBasedOnSoftphoneCall(call);
            if (webCall != null)
            {
                ProgramManager.CallHandler.SetTransferMode(webCall);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Guards only the once-only load in Startup.
        /// </summary>
        private object baresip_locker = new Object();
	}
}
