/*
 * Holds one chat or SMS conversation read from a JSON object, together with its most recent
 * messages. UpdateInfo compares the serialized JSON with the last text it applied and returns
 * early when they match. Otherwise it overwrites every field, rebuilds LastMessages and
 * LastMessageEpoch, and raises InvalidateEvent. UniqueId uses the same formula as
 * Message.UniqueConvesationId, so both give the same key for one other party and channel.
 */
using System;
using System.Collections.Generic;
using System.Json;

namespace GarneMex.Messages
{
    public class Conversation
    {
        private String jsonString;
        public string Title { get {
                if (String.IsNullOrEmpty(Name))
                    return OtherPart;
                else
                    return Name; } }

        public String UniqueId
        {
            get
            {
                // For example, OtherPart "abc" with IsSms false gives "abc_chat".
                return OtherPart + (IsSms ? "_sms" : "_chat");
            }
        }

        public int SessionId;
        public String OtherPart;
        public bool IsSms;
        public String Name;
        public int Created;
        /// <summary>
        /// Holds the highest Created value among LastMessages, or 0 when the list is empty.
        /// </summary>
        public int LastMessageEpoch;
        public List<Message> LastMessages = new List<Message>();

        public event InvalidateDelegate InvalidateEvent;

        /// <summary>
        /// Leaves every field at its default until UpdateInfo is called.
        /// </summary>
        public Conversation()
        {

        }

        public Conversation(JsonValue json)
        {
            UpdateInfo(json);
        }

        public void UpdateInfo(JsonValue json)
        {
            try
            {
                String newJsonString = ProgramManager.ParseJsonValue(json);
                // On the first call jsonString is null, so the update always runs. An identical
                // later payload returns without raising InvalidateEvent.
                if (jsonString != null && jsonString == newJsonString)
                    return;
                jsonString = newJsonString;

                SessionId = ProgramManager.ParseJsonValueToInt(json["id"]);
                OtherPart = ProgramManager.ParseJsonValue(json["otherpart"]);
                IsSms = ProgramManager.ParseJsonValueToBool(json["is_sms"]);
                Name = ProgramManager.ParseJsonValue(json["name"]);
                Created = ProgramManager.ParseJsonValueToInt(json["created"]);

                // Both values are reset first, so messages and epochs from an earlier payload
                // never survive. Without the key, they stay empty and 0.
                LastMessageEpoch = 0;
                LastMessages.Clear();
                if (json.ContainsKey("last_messages_a"))
                {
                    foreach (JsonValue m in json["last_messages_a"])
                    {
                        Message msg = new Message(m);
                        // For Created values 100, 250 and 180, the epoch ends at 250, while the
                        // list keeps JSON order.
                        if (LastMessageEpoch < msg.Created)
                            LastMessageEpoch = msg.Created;
                        LastMessages.Add(msg);
                    }
                }

                if (InvalidateEvent != null)
                    InvalidateEvent(null);
            }
            catch (Exception e)
            {
                // jsonString was already replaced before the fields were parsed. After a failure,
                // sending the same payload again returns early at the comparison.
                ProgramManager.ReportException("Conversation UpdateInfo", e, true);
            }
        }

        /// <summary>
        /// Returns the last element in JSON order, not necessarily the one with the highest
        /// Created.
        /// </summary>
        public Message GetLastMessage()
        {
            if (LastMessages.Count > 0)
                return LastMessages[LastMessages.Count - 1];
            else
                return null;
        }
    }
}
