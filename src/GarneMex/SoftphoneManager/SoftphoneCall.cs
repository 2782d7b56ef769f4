/*
 * Tracks one baresip softphone call, or, when built with no arguments, a temporary placeholder. A
 * live call records its start time, runs a one-second timer that refreshes the Duration text and
 * raises InvalidateEvent, and looks up the remote party's contact on a background thread.
 * SetAnswered and SetEnded stamp the times that, together with Paused, GetState turns into
 * Ringing, Connected, Paused or Terminated, which GetStateRepresentation maps to localized
 * strings. GetOtherPartRepresentation picks the name shown for the remote party.
 */
using baresipdotnet;
using System;
using System.Timers;
using GarneMex;
using GarneMex.Contacts;

namespace GarneMex.SoftphoneManager
{
    /**
    Represent a call activity in the baressip plugin. Not necessarily a call in a state of ringing, paused or connected (then BaseCall is not null),
    but also a past call, ended or terminated (then BaseCall is null). In this case it works as a placeholder for the contact name and phone number
    for the past event, above all for the call history.
     */
    public class SoftphoneCall
    {
        /// <summary>
        /// Raised with null for general changes and with CallInvalidateEventArgs("time") on each
        /// timer tick.
        /// </summary>
        public event InvalidateDelegate InvalidateEvent;

        // Native call object of plugin softphone
        public BaresipCall BaseCall;

        // Last event from baresip
        public Baresip.UA_Event _lastBaresipEvent;

        // Thread for counting
        public System.Timers.Timer counterThread;
        /// <summary>
        /// Text from GetDuration; it stays "00:00:00" until the call is answered.
        /// </summary>
        public string Duration;

        public bool Incoming;
        public bool AudioMute;

        // Paused is if call is at any hold position, either transfering from other call or toggle inside the same call
        public bool Paused;

        // A call that is not intended to be connected as a new call, e.g. used for contact name and phone number storing
        public bool Temporary;

        /// <summary>
        /// Only the BaresipCall constructor sets the start time, so placeholders return null here.
        /// </summary>
        public DateTime? Started
        {
            get
            {
                return _started;
            }
        }
        public DateTime? Answered
        {
            get
            {
                return _answered;
            }
        }
        public DateTime? Ended
        {
            get
            {
                return _ended;
            }
        }
        /// <summary>
        /// DisplayName and OtherPart read straight from BaseCall, so both require a BaseCall to be
        /// set.
        /// </summary>
        public String DisplayName
        {
            get
            {
                return BaseCall.DisplayName;
            }
        }
        public String OtherPart
        {
            get
            {
                return BaseCall.OtherPartNumber;
            }
        }
        public Contact OtherPartContact
        {
            get
            {
                return _contact;
            }
        }
        public PhoneContact OtherPartPhoneContact
        {
            get
            {
                return _phoneContact;
            }
        }
        public string DTMFSent = "";

        private DateTime? _started;
        private DateTime? _answered;
        private DateTime? _ended;

        private Contact _contact;
        private PhoneContact _phoneContact;

        public SoftphoneCall(BaresipCall baseCall)
        {
            BaseCall = baseCall;
            _started = DateTime.UtcNow;
            Duration = GetDuration();

            // System.Timers.Timer raises Elapsed every 1000 ms on a thread-pool thread until
            // SetEnded stops it.
            counterThread = new System.Timers.Timer(1000);
            counterThread.Elapsed += UpdateDuration;
            counterThread.Start();

            // Fills _contact and _phoneContact off the constructing thread, then invalidates so
            // views pick up the name; until it finishes both are null and outgoing calls show the
            // bare number.
            var thread = ProgramManager.ThreadHandler.CreateThread(delegate {

                ProgramManager.ContactHandler.GetContactByNumber(OtherPart, out _contact, out _phoneContact);
                Invalidate();
            });
            thread.Start();
        }

        public SoftphoneCall()
        {
            // Leaves BaseCall, the timer and all timestamps unset; only Temporary is marked.
            Temporary = true;
        }

        private void UpdateDuration(object sender, ElapsedEventArgs e)
        {
            // Errors in a tick, including those from event handlers, are written to the console
            // and swallowed, so they do not escape the timer callback.
            try
            {
                Duration = GetDuration();
                if (InvalidateEvent != null)
                {
                    InvalidateEvent(new CallInvalidateEventArgs("time"));
                }
            } catch {
                Console.WriteLine("Call thread exception");
            }
        }

        public void Invalidate()
        {
            if (InvalidateEvent != null)
            {
                InvalidateEvent(null);
            }
        }

        public string GetDuration()
        {
            if (!_answered.HasValue)
            {
                return "00:00:00";
            }

            DateTime answered = _answered.Value;

            // Fractions are truncated to whole seconds: answered 90.7 s ago gives 90, which
            // formats as "00:01:30"; past one day TimeSpan adds a day prefix such as "1.02:00:00".
            TimeSpan span = DateTime.UtcNow - answered;
            int seconds = (int)span.TotalSeconds;
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            string durationText = t.ToString();
            // If the clock moves so that now is earlier than the answer time, the negative span's
            // text starts with "-" and is replaced by zeros.
            durationText = durationText.StartsWith("-", StringComparison.Ordinal) ? "00:00:00" : durationText;
            return durationText;
        }

        public void SetAnswered()
        {
            // Calling this again overwrites the answer time and restarts the duration from zero.
            _answered = DateTime.UtcNow;
            if (InvalidateEvent != null)
            {
                InvalidateEvent(null);
            }
        }

        public void SetEnded()
        {
            // The timer is stopped before the end time is set, so no further "time" invalidations
            // follow.
            counterThread.Stop();
            _ended = DateTime.UtcNow;
            if (InvalidateEvent != null)
            {
                InvalidateEvent(null);
            }
        }

        public SoftphoneCallState GetState()
        {
            // An end time wins over everything else; without one, an answered call is Paused or
            // Connected by its flag, and an unanswered one is Ringing even if Paused is set.
            if (_ended.HasValue)
            {
                return SoftphoneCallState.Terminated;
            }
            else
            {
                if (_answered.HasValue && !Paused)
                {
                    return SoftphoneCallState.Connected;
                }
                if (_answered.HasValue && Paused)
                {
                    return SoftphoneCallState.Paused;
                }
                else
                {
                    return SoftphoneCallState.Ringing;
                }
            }
        }

        public string GetStateRepresentation()
        {
            SoftphoneCallState state = GetState();
            if (state == SoftphoneCallState.Connected)
            {
                return ProgramManager.MainHandler.GetStringByKeyName("in_call");
            }
            else if (state == SoftphoneCallState.Paused)
            {
                return ProgramManager.MainHandler.GetStringByKeyName("on_hold");
            }
            else if (state == SoftphoneCallState.Terminated)
            {
                return ProgramManager.MainHandler.GetStringByKeyName("terminated");
            }
            else if (state == SoftphoneCallState.Ringing && !Incoming)
            {
                return ProgramManager.MainHandler.GetStringByKeyName("ringing");
            }
            else if (state == SoftphoneCallState.Ringing)
            {
                return ProgramManager.MainHandler.GetStringByKeyName("incoming_call");
            }
            else
            {
                return "";
            }
        }

        public string GetOtherPartRepresentation()
        {
            // Incoming calls show the trimmed caller display name, or the number when it is blank;
            // outgoing calls prefer the looked-up contact's name, then the phone contact's display
            // name, then the number.
            if (Incoming)
            {
                if (DisplayName != null && !DisplayName.Trim().Equals(""))
                {
                    return DisplayName.Trim();
                }
                else
                {
                    return BaseCall.OtherPartNumber;
                }
            }
            else
            {
                if (_contact != null)
                {
                    return _contact.Name;
                }
                else if (_phoneContact != null)
                {
                    return _phoneContact.DisplayName;
                }
                else
                {
                    return OtherPart;
                }
            }
        }
    }
}
