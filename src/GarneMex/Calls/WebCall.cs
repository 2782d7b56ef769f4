/*
 * Holds one call's state, parsed from a JSON object, and keeps a running duration string for it.
 * The constructor fills the fields through UpdateInfo and creates a one-second timer, but does not
 * start it; each tick recomputes Duration and raises InvalidateEvent with "time". UpdateInfo
 * re-parses only when the serialized JSON differs from the last one seen, then raises
 * InvalidateEvent with null, as setting Removed does. CompareTo sorts calls newest start first.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Threading;

using System.Timers;

namespace GarneMex.Calls
{
    public class WebCall : System.IComparable<WebCall>
    {
        /// <summary>
        /// Last serialized JSON applied, compared in UpdateInfo so an identical update returns
        /// before touching any field or raising the event.
        /// </summary>
        string jsonString = null;

        public string ID;

        public string Cid1;
        public string Cid2;

        public bool Owner;
        public bool ValidCall;
        public bool Spyable;
        public bool HasOwner;

        public string Queue;
        public string QueueStatus;

        public string Number;
        public string Name;
        public string Other;
        public string OtherNumber;

        public string Status;
        public bool MeHold;
        public int StartTime;
        public bool PQueue;
        public string Duration;

        public string WebrtcCallid;

        public bool removed = false;

        public event InvalidateDelegate InvalidateEvent;

        public System.Timers.Timer counterThread;

        /// <summary>
        /// Runs on the timer's Elapsed callback, so any exception is caught and only logged rather
        /// than leaving the handler.
        /// </summary>
        private void UpdateDuration(object sender, ElapsedEventArgs e)
        {
            try
            {
                Duration = GetDuration();

                if (InvalidateEvent != null)
                {
                    InvalidateEvent(new CallInvalidateEventArgs("time"));
                }
            }
            catch
            {
                System.Console.WriteLine("Call thread exception");
            }
        }

        public bool Removed
        {
            get { return removed; }
            // Raises InvalidateEvent even when the value is unchanged.
            set
            {
                removed = value;

                if (InvalidateEvent != null)
                {
                    InvalidateEvent(null);
                }
            }
        }

        public WebCall(JsonValue call)
        {
            UpdateInfo(call);

            counterThread = new System.Timers.Timer(1000);
            counterThread.Elapsed += UpdateDuration;
        }

        public void UpdateInfo(JsonValue call)
        {
            try
            {
                string call_json = ProgramManager.ParseJsonValue(call);

                // The string is replaced before parsing, so later comparisons use this update even
                // if parsing below throws.
                if (jsonString != null && jsonString == call_json)
                {
                    return;
                }

                jsonString = call_json;

                ID = ProgramManager.ParseJsonValue(call["id"]);

                // Only cid1, cid2 and webrtc_callid are checked with ContainsKey; the other keys
                // are indexed directly, and any exception goes to the catch below.
                Cid1 = (call.ContainsKey("cid1")) ? ProgramManager.ParseJsonValue(call["cid1"]) : "";
                Cid2 = (call.ContainsKey("cid2")) ? ProgramManager.ParseJsonValue(call["cid2"]) : "";

                Owner = ProgramManager.ParseJsonValueToBool(call["owner"]);
                ValidCall = ProgramManager.ParseJsonValueToBool(call["validcall"]);
                Spyable = ProgramManager.ParseJsonValueToBool(call["spyable"]);
                HasOwner = ProgramManager.ParseJsonValueToBool(call["hasowner"]);

                Queue = ProgramManager.ParseJsonValue(call["queue"]);
                QueueStatus = ProgramManager.ParseJsonValue(call["queue_status"]);

                Number = ProgramManager.ParseJsonValue(call["number"]);
                Name = ProgramManager.ParseJsonValue(call["name"]);
                Other = ProgramManager.ParseJsonValue(call["other"]);
                OtherNumber = ProgramManager.ParseJsonValue(call["other_number"]);

                Status = ProgramManager.ParseJsonValue(call["status"]);
                MeHold = ProgramManager.ParseJsonValueToBool(call["mehold"]);

                StartTime = ProgramManager.ParseJsonValueToInt(call["start_time"]);

                // If start time wasn't set, use the current time
                if (StartTime == 0)
                {
                    // Unix seconds; the checked cast throws instead of wrapping once the value
                    // exceeds Int32.MaxValue.
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                    StartTime = checked((int)t.TotalSeconds);
                }

                PQueue = ProgramManager.ParseJsonValueToBool(call["pqueue"]);

                Duration = GetDuration();

                WebrtcCallid = (call.ContainsKey("webrtc_callid")) ? ProgramManager.ParseJsonValue(call["webrtc_callid"]) : null;

                if (InvalidateEvent != null)
                {
                    InvalidateEvent(null);
                }
            }
            catch (Exception ex) { ProgramManager.ReportException("Call UpdateInfo", ex, true); }
        }

        public string State()
        {
            // Order decides precedence: with Queue "q1", Owner false and Status "Up" the result is
            // "in_queue", while an empty Queue with Status "Ringing" falls through to "calling".
            if (Queue != "" && !Owner)
            {
                return "in_queue";
            }
            else if (Status == "Up")
            {
                return "active";
            }
            else if (Status == "Hold")
            {
                return "hold";
            }

            return "calling";
        }

        public string GetDuration()
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int timestamp = checked((int)t.TotalSeconds);

            // Elapsed seconds plus ProgramManager.LocalTimeDelay, e.g. now 1000, StartTime 940,
            // delay 5 gives 65 s, formatted "00:01:05".
            string length_str = TimeSpan.FromSeconds(checked((timestamp - StartTime) + ProgramManager.LocalTimeDelay)).ToString();
            // A start time ahead of now gives a negative span such as "-00:00:10", which is shown
            // as zero.
            length_str = (length_str.StartsWith("-")) ? "00:00:00" : length_str;
            return length_str;
        }

        /// <summary>
        /// Reversed comparison, so a StartTime of 200 returns -1 against 100 and the newer call
        /// sorts first.
        /// </summary>
        public int CompareTo(WebCall b)
        {
            if (this.StartTime < b.StartTime)
            {
                return 1;
            }
            else if (this.StartTime > b.StartTime)
            {
                return -1;
            }

            return 0;
        }
    }
}
