/*
 * Long-polls the web service for server events on a background thread and turns each batch into
 * work for the various handlers. Each round sends the session id plus the ids of the previous
 * batch as acknowledgement, blocks in queue_to_events, groups the returned events by type and
 * dispatches them, mostly by queuing actions on ThreadHandler or starting async web calls so the
 * loop can poll again at once. Exceptions mark the app disconnected, wait a second and retry,
 * scheduling a reload after repeated failures. Stop flags, pause or the no-poke-file reply end the
 * loop.
 */
using System;
using System.Net;
using System.Json;
using System.Collections.Generic;

namespace GarneMex
{
    public class EventThread : BaseThread 
	{
        public override void RunThread()
        {
            // Reused every round and cleared before each request; events of one type are collected
            // together, so handlers see them per type rather than in the server's interleaved
            // order.
            Dictionary<SubscriptionFactory.EventTypes, JsonArray> events = new Dictionary<SubscriptionFactory.EventTypes, JsonArray>();

            // Consecutive failed rounds; reset after every request that returns, and a reload is
            // scheduled once it reaches 2.
            int noconnect = 0;
            // JSON array text of the ids from the last parsed batch, sent with the next request;
            // it is cleared once a request returns and after any exception, so ids from a failed
            // round are not sent again.
            string lastHandledIds = null;

            // The loop has no exit condition of its own; every exit is a break.
            while (true)
            {
                try
                {
                    if (Stopped) 
                    {
                        break;
                    }
                    
                    // Marked connected optimistically at the start of every round; the catch
                    // blocks set it back to false.
                    ProgramManager.Connected = true;
                    
                    string queueData = "{\"id\":\"" + ProgramManager.WebSession.Id + "\"}";

                    // With ids a and b acknowledged the body becomes {"id":"<session id>",
                    // "handled_events":["a","b"]}.
                    if (!string.IsNullOrEmpty (lastHandledIds)) {
                        queueData = "{\"id\":\"" + ProgramManager.WebSession.Id + "\", \"handled_events\":" + lastHandledIds + "}";
                    }

                    // Seconds since the Unix epoch; "01/01/1970" reads the same in day-first and
                    // month-first cultures. The gap to the previous round is only logged.
                    long currentTime = (DateTime.UtcNow.Ticks - DateTime.Parse("01/01/1970 00:00:00").Ticks) / TimeSpan.TicksPerSecond;
                    Console.WriteLine ((currentTime - ProgramManager.sessionLastUpdated) + " sec since last time queueing to events");

                    ProgramManager.sessionLastUpdated = currentTime;
                    
                    // Provisioning, while still pending, runs synchronously on this thread before
                    // the poll.
                    if (!ProgramManager.Provisioned)
                    {
                        ProgramManager.ParallelProvisioning();
                    }

                    events.Clear ();
                    // Blocks until the server replies; the code handles three reply forms:
                    // "empty", the no-poke-file message, or a JSON array of event objects.
                    string result = ProgramManager.WebService.queue_to_events(queueData);
                    lastHandledIds = null;
                    noconnect = 0;

                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
                    // Stores TimeSpan text, not a number: 90061 seconds would give "1.01:01:01".
                    ProgramManager.LastEventEpoch = TimeSpan.FromSeconds((int)t.TotalSeconds).ToString();

                    Console.WriteLine("New Event");
                    Console.WriteLine(result);

                    // Checked again after the blocking call so a stop requested while waiting
                    // drops the batch without dispatching it.
                    if (Stopped) 
                    {
                        break;
                    }

                    // The application-wide stop, separate from this thread's own flag, also marks
                    // the app paused.
                    if (ProgramManager.Stopped)
                    {
						Console.WriteLine ("The application is Stopped. Set to not connected and paused");
                        ProgramManager.Connected = false;
                        ProgramManager.Paused = true;
                        break;
                    }
                    ProgramManager.MainHandler.Connected ();
                    // Exact match on the server's text; any other wording would go on to JSON
                    // parsing. This case schedules a reload and ends the loop.
                    if (result.Equals ("Server error: No poke file (5 sec wait).")) 
                    {
                        Console.WriteLine ("No poke file!");
                        ProgramManager.ThreadHandler.ScheduleReload ();
                        break;
                    }
                    else if (!result.Equals ("empty")) 
                    {
                        // Each element is read for name and id, plus data or object depending on
                        // its type.
                        JsonValue json = JsonValue.Parse(result);

                        lastHandledIds = "[";
                        int j = 0;

                        // Every event's id is acknowledged, including those whose name fails to
                        // parse.
                        foreach (JsonValue r in json)
                        {
                            SubscriptionFactory.EventTypes eventType;

                            // Enum.TryParse is case-sensitive here, so a name must match an
                            // EventTypes member exactly.
                            if (Enum.TryParse(ProgramManager.ParseJsonValue(r["name"]), out eventType)) {
                                if (!events.ContainsKey (eventType)) {
                                    events.Add (eventType, new JsonArray());
                                }
                                events[eventType].Add (r);
                            } else {
                                Console.WriteLine ("[WARNING] Failed to parse event name " + (string)r["name"]);
                            }
                                
                            // Ids are quoted and comma-separated: ids 7 then 9 yield ["7","9"].
                            lastHandledIds = lastHandledIds + (j == 0 ? "\"" : ",\"") + (string)r["id"] + "\"";
                            j += 1;
                        }

                        // An empty array still yields "[]", so the next request sends an empty
                        // handled_events list.
                        lastHandledIds = lastHandledIds + "]";

                        // Most branches queue work on ThreadHandler or start a Begin* web call
                        // instead of working inline, keeping this thread free to poll again.
                        foreach(KeyValuePair<SubscriptionFactory.EventTypes, JsonArray> pair in events) {
                            Console.WriteLine("[NEW EVENT] " + pair.Key);

                            if (pair.Key == SubscriptionFactory.EventTypes.call_start) 
                            {
                                foreach (JsonValue ev in pair.Value) {
                                    // call_start carries the call id in "data"; most other call
                                    // events use "object".
                                    string callID = ProgramManager.ParseJsonValue (ev ["data"]);

                                    // callID is declared inside the loop body, so each queued
                                    // lambda keeps its own id.
                                    ProgramManager.ThreadHandler.QueueAction(() => ProgramManager.CallHandler.SubscribeAndDownloadCall(callID));
                                }
                            } 
                            else if (pair.Key == SubscriptionFactory.EventTypes.call_terminated) 
                            {
                                foreach (JsonValue ev in pair.Value) {
                                    string callID = ProgramManager.ParseJsonValue(ev["object"]);
                                    // Unsubscribes from the call's update and terminated events
                                    // before the termination is queued.
                                    SubscriptionFactory subFactory = new SubscriptionFactory();
                                    subFactory.CreateSubscription(SubscriptionFactory.EventTypes.call_update, callID);
									subFactory.CreateSubscription (SubscriptionFactory.EventTypes.call_terminated, callID);
                                    subFactory.SendUnSubscriptions();
                                    ProgramManager.ThreadHandler.QueueAction(() => ProgramManager.CallHandler.TerminateCall(callID));
                                }
                            } 
                            else if (pair.Key == SubscriptionFactory.EventTypes.call_update)
                            {
                                // All updated call ids go into one get_calls_info request whose
                                // result CallHandler.get_calls_infoCompleted handles.
                                MyJsonList idsList = new MyJsonList();
                                foreach (JsonValue ev in pair.Value) {
                                    string callID = ProgramManager.ParseJsonValue(ev["object"]);
                                    idsList.Add(callID);
                                }
                                ProgramManager.WebService.Beginget_calls_info(idsList.ToString(), new AsyncCallback(ProgramManager.CallHandler.get_calls_infoCompleted), null);
                            } 
                            else if (pair.Key == SubscriptionFactory.EventTypes.calllog_update) 
                            {
                                ProgramManager.ThreadHandler.QueueAction(() => ProgramManager.CallHandler.DownloadCallLogs());
                            } 
                            else if (pair.Key == SubscriptionFactory.EventTypes.contact_update)
                            {
                                // Ids starting with "phonebook" and all others are split into two
                                // batches; each list is created only when needed, so a kind with
                                // no ids queues nothing.
                                MyJsonList list = null;
                                MyJsonList list_pb = null;
                                foreach (JsonValue ev in pair.Value) {
                                    string objectString = ProgramManager.ParseJsonValue(ev["object"]);
                                    MyJsonList curList;
                                    if (objectString.StartsWith ("phonebook")) {
                                        if (list_pb == null) {
                                            list_pb = new MyJsonList ();
                                        }
                                        curList = list_pb;
                                    } else {
                                        if (list == null) {
                                            list = new MyJsonList ();
                                        }
                                        curList = list;
                                    }
                                    curList.Add (ProgramManager.ParseJsonValue (ev ["object"]));
                                }

                                if (list != null) {
                                    ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.ContactHandler.UpdateContact (list.ToString (), Contacts.ContactHandler.ContactType.User));
                                }
                                if (list_pb != null) {
                                    ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.ContactHandler.UpdateContact (list_pb.ToString (), Contacts.ContactHandler.ContactType.Phonebook));
                                }
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.groups_update)
                            {
                                // The event payloads are ignored; all groups are fetched again
                                // asynchronously.
                                Console.WriteLine ("Groups Update");
                                ProgramManager.WebService.Beginget_groups (new AsyncCallback (ProgramManager.ContactHandler.get_groupsCompleted), null);
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.incoming_call)
                            {
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.queue_update)
                            {
                                foreach (JsonValue ev in pair.Value)
                                {
                                    // One action per event; the object id is read from ev only
                                    // when the action runs.
                                    ProgramManager.ThreadHandler.QueueAction(() =>
                                        ProgramManager.QueueHandler.QueueUpdateHandler(ProgramManager.ParseJsonValue(ev["object"])));
                                }
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.device_profile_update)
                            {
                                foreach (JsonValue ev in pair.Value)
                                {
                                    ProgramManager.ThreadHandler.QueueAction(() => 
                                        ProgramManager.DeviceHandler.GetDeviceProfileInfo (ProgramManager.ParseJsonValue(ev["object"])));
                                }
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.device_update)
                            {
                                // Device ids are batched into a single GetDeviceInfo call.
                                MyJsonList dlist = new MyJsonList();
                                foreach (JsonValue ev in pair.Value)
                                {
                                    dlist.Add(ProgramManager.ParseJsonValue(ev["object"]));
                                }

                                ProgramManager.ThreadHandler.QueueAction(() =>
                                    ProgramManager.DeviceHandler.GetDeviceInfo(dlist.ToString()));
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.pbx_cls_changed)
                            {
                                // Passes a null list; a cl_update in the same batch is skipped by
                                // the next branch in favour of this call.
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.CallbackHandler.DownloadCategoriesAndSubscribe (null, true, true));
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.cl_update && !events.ContainsKey (SubscriptionFactory.EventTypes.pbx_cls_changed))
                            {
                                MyJsonList cllist = new MyJsonList();
                                foreach (var ev in pair.Value) {
                                    cllist.Add (ProgramManager.ParseJsonValue (ev ["object"]));
                                }
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.CallbackHandler.DownloadCategoriesAndSubscribe (cllist.ToString (), false, true));
                            } 
                            else if (pair.Key == SubscriptionFactory.EventTypes.cl_cases_update)
                            {
                                // The event data is ignored; cases are downloaded as a whole.
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.CallbackHandler.DownloadCases (true));
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.cl_case_notify || pair.Key == SubscriptionFactory.EventTypes.session_update)
                            {
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.ext_rights_changed)
                            {
                                // Rights changes schedule a reload directly, not through the
                                // action queue.
                                ProgramManager.ThreadHandler.ScheduleReload (true);
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.exts_changed)
                            {
                                // Reset and download share one action so the reset finishes before
                                // the contacts are fetched.
                                ProgramManager.ThreadHandler.QueueAction (() => 
                                    {
                                        ProgramManager.CallHandler.Reset(false, true, false, true);
                                        ProgramManager.ContactHandler.DownloadContactsAndSubscribe (Contacts.ContactHandler.ContactType.User);
                                    });
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.queues_changed)
                            {
                                ProgramManager.ThreadHandler.QueueAction (() => 
                                    {
                                        ProgramManager.CallHandler.Reset(false, true, false, true);
                                        ProgramManager.QueueHandler.DownloadAndSubscribe ();
                                    });
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.pb_changed)
                            {
                                ProgramManager.ThreadHandler.QueueAction (() => 
                                    {
                                        ProgramManager.CallHandler.Reset(false, true, false, true);
                                        ProgramManager.ContactHandler.DownloadContactsAndSubscribe (Contacts.ContactHandler.ContactType.Phonebook);
                                    });
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.devices_changed)
                            {
                                // devices_changed and device_profiles_changed queue the same
                                // download, so a batch holding both queues it twice.
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.DeviceHandler.DownloadDevicesAndSubscribe ());
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.device_profiles_changed)
                            {
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.DeviceHandler.DownloadDevicesAndSubscribe ());
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.conversation_update)
                            {
                                Console.WriteLine ("conversation_update " + pair.Value.Count);
                                foreach (var ev in pair.Value)
                                {
                                    // One action per conversation, with the id read from "data".
                                    ProgramManager.ThreadHandler.QueueAction (() => 
                                        ProgramManager.MessageHandler.ConversationUpdate (ProgramManager.ParseJsonValue (ev ["data"])));
                                }
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.message_update)
                            {
                                // Message ids from "data" are batched into one download.
                                MyJsonList mlist = new MyJsonList();
                                foreach (var ev in pair.Value)
                                {
                                    mlist.Add (ProgramManager.ParseJsonValue (ev ["data"]));
                                }

                                ProgramManager.ThreadHandler.QueueAction (() => 
                                    ProgramManager.MessageHandler.DownloadMessages (mlist.ToString ()));
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.ext_status_mappings_update || pair.Key == SubscriptionFactory.EventTypes.pbx_status_mappings_update)
                            {
                                ProgramManager.ThreadHandler.QueueAction (() => 
                                    {
                                        // The web call runs synchronously inside the queued action
                                        // with the own extension for both arguments, and mappings
                                        // are saved only when the reply has
                                        // profile_status_mappings. If both mapping event types
                                        // arrive together, this runs twice.
                                        string incomingData = ProgramManager.WebService.get_profile_status_mappings (ProgramManager.Extension, ProgramManager.Extension);
                                        JsonValue mappingsJson = JsonValue.Parse (incomingData);
                                        if (mappingsJson.ContainsKey ("profile_status_mappings")) {
                                            ProgramManager.ContactHandler.SaveStatusMappingsFromJSON (mappingsJson ["profile_status_mappings"]);
                                        }
                                    });
                            }
                            else if (pair.Key == SubscriptionFactory.EventTypes.voicemail_update)
                            {
                                ProgramManager.ThreadHandler.QueueAction (() => ProgramManager.VoicemailHandler.OnUpdateEvent ());
                            }
                        }
                    }
                    
                    // Pause is checked only after dispatch, so a paused app still handles the
                    // events it just received.
                    if (ProgramManager.Paused) 
                    {
						Console.WriteLine ("The application is paused. Set to not connected");
                        ProgramManager.Connected = false; 
                        break;
                    }
                    
                    // Reached only after a round that neither broke out nor threw.
                    ProgramManager.MainHandler.HideConnectionBar (true);
                }
                catch (WebException e1)
                {
                    // Network and HTTP failures land here; C# requires this more specific catch to
                    // come before the general Exception catch.
                    Console.WriteLine("Web Exception: " + e1);
                    
                    // When this thread is stopping, the exception is swallowed and the check at
                    // the top of the loop ends it.
                    if (!Stopped) 
                    {
                        ProgramManager.Connected = false;
                        
                        ProgramManager.WebExceptionHandler("QueueToEvents", e1);
                        // The one-second pause keeps a failing server from being hit in a tight
                        // loop.
                        System.Threading.Thread.Sleep(1000);
                        lastHandledIds = null;

                        if (ProgramManager.Paused)
                        {
                            Console.WriteLine("QueueToEvents WebException! Application is paused do not reload!");
                            break;
                        }
                        else if (Stopped) break;

                        noconnect = noconnect + 1;
                        // The first failure only retries; the second in a row, unless a reload is
                        // already under way, shows the no-connection status and schedules a
                        // reload, and polling continues.
                        if (!ProgramManager.IsReloading && noconnect >= 2)
                        {
                            ProgramManager.MainHandler.SetConnectionStatus(ProgramManager.MainHandler.GetStringByKeyName("no_connection"));

                            Console.WriteLine(e1.Message);
                            Console.WriteLine("Timeout!! Seems that a reload is needed");

                            ProgramManager.ThreadHandler.ScheduleReload();
                        }
                    }
                }
                catch (Exception e1)
                {
                    Console.WriteLine("Exception: " + e1);
                    
                    if (!Stopped) 
                    {
                        ProgramManager.Connected = false;
                        
                        ProgramManager.ExceptionHandler(e1);
                        System.Threading.Thread.Sleep(1000);
                        lastHandledIds = null;

                    if (ProgramManager.Paused)
                    {
                            Console.WriteLine("QueueToEvents Exception! Application is paused do not reload!");
                            break;
                        }
                        else if (Stopped) break;
                        
                        noconnect = noconnect + 1;
                        if (!ProgramManager.IsReloading) 
                        {
                            // Same as the web case, except a message containing "Missing
                            // parameter" triggers the reload on the first failure.
                            if (noconnect >= 2 || e1.Message.Contains("Missing parameter"))
                            {
                                ProgramManager.MainHandler.SetConnectionStatus(ProgramManager.MainHandler.GetStringByKeyName("no_connection"));

                                ProgramManager.ThreadHandler.ScheduleReload();
                            }
                        }
                    }
                }
            }
        }
	}
}
