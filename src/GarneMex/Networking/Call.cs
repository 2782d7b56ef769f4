/*
 * Plain data holders for call state. Call keeps one call's parties, numbers, transfer links and
 * flags. CallInformation collects a query dictionary with the events of a call in the order they
 * are added. HasFinished can only be set through CallHasFinished, and AddEvent drops null events.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    public class Call
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public int TransferOrder { get; set; }
        public string LocalParty { get; set; }
        public string RemoteParty { get; set; }
        public string State { get; set; }
        public int OnHold { get; set; }
        public string CallingNumber { get; set; }
        public string CalledNumber { get; set; }
        public string TransferingNumber { get; set; }
        public int UnTransferedCallId { get; set; }
        public int TransferedCallId { get; set; }
        public string TimeStamp { get; set; }
        public int GroupCallId { get; set; }
        public bool IsConnected { get; set; }
        public string CurrentType { get; set; }
        /// <summary>
        /// Only goes from false to true; nothing in this class sets it back to false.
        /// </summary>
        public bool HasFinished { get; private set; }

        public void CallHasFinished()
        {
            HasFinished = true;
        }
    }

    public class CallInformation
    {
        public Dictionary<string, string> Query { get; set; }
        public List<CallEvent> Events = new List<CallEvent>();

        public void AddEvent(CallEvent callEvent)
        {
            if (callEvent != null)
            {
                Events.Add(callEvent);
            }
        }
    }
}
