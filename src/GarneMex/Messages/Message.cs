/*
 * Holds one message read from JSON and keeps it current through two UpdateInfo overloads. The JSON
 * overload compares the serialized text with the last text it applied and returns early on a
 * match. The Message overload returns early when every copied field is equal. Either overload then
 * overwrites the fields, turns escaped newlines in the text into real ones, and raises
 * InvalidateEvent. Exceptions are passed to ProgramManager.ReportException with a context label.
 */
using System;
using System.Json;

namespace GarneMex.Messages
{
    public class Message
    {
        private String jsonString;

        /// <summary>
        /// This is the same key formula as Conversation.UniqueId, so a message maps to the
        /// conversation with the same OtherPart and channel.
        /// </summary>
        public String UniqueConvesationId { get { return OtherPart + (IsSms ? "_sms" : "_chat"); } }

        public int Id;
        public bool Incoming;
        public bool IsSms;
        public int Created;
        public int Sent;
        public int Delivered;
        public String MessageText;
        public String Error;
        public String OtherPart;
        public String ConversationId;
        public event InvalidateDelegate InvalidateEvent;

        /// <summary>
        /// Sets only Id. UpdateInfo(Message) can fill the other fields later and leaves this Id
        /// unchanged.
        /// </summary>
        public Message(int id)
        {
            Id = id;
        }

        public Message(JsonValue json)
        {
            UpdateInfo(json);
        }

        public void UpdateInfo(JsonValue json)
        {
            try
            {
                Console.WriteLine("UpdateInfo");
                String newJsonString = ProgramManager.ParseJsonValue(json);
                Console.WriteLine(newJsonString);
                // On the first call jsonString is null, so the parse always runs. An identical
                // later payload returns without raising the event.
                if (jsonString != null && jsonString == newJsonString)
                    return;
                jsonString = newJsonString;

                Id = ProgramManager.ParseJsonValueToInt(json["id"]);
                Incoming = ProgramManager.ParseJsonValueToBool(json["incoming"]);
                IsSms = ProgramManager.ParseJsonValueToBool(json["is_sms"]);
                Created = ProgramManager.ParseJsonValueToInt(json["created"]);
                Sent = ProgramManager.ParseJsonValueToInt(json["sent"]);
                Delivered = ProgramManager.ParseJsonValueToInt(json["delivered"]);
                MessageText = ProgramManager.ParseJsonValue(json["message"]);
                // Replaces the two-character sequence backslash plus n with a newline, so the text
                // a\nb becomes two lines.
                MessageText = MessageText.Replace("\\n", "\n");
                Error = ProgramManager.ParseJsonValue(json["error"]);
                OtherPart = ProgramManager.ParseJsonValue(json["otherpart"]);
                // session_id is kept as a string here, whereas Conversation stores its id as an
                // int in SessionId.
                ConversationId = ProgramManager.ParseJsonValue(json["session_id"]);

                if (InvalidateEvent != null)
                    InvalidateEvent(null);
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Message UpdateInfo", e, true);
            }
        }

        public void UpdateInfo(Message m)
        {
            try
            {
                // Id is not compared. Two messages that differ only in Id count as equal, and the
                // method returns without raising the event.
                if (Incoming == m.Incoming
                    && IsSms == m.IsSms
                    && Created == m.Created
                    && Sent == m.Sent
                    && Delivered == m.Delivered
                    && MessageText == m.MessageText
                    && Error == m.Error
                    && OtherPart == m.OtherPart
                    && ConversationId == m.ConversationId)
                    return;

                // Id is never copied, so this object keeps its own identity while taking the other
                // message's content.
                Incoming = m.Incoming;
                IsSms = m.IsSms;
                Created = m.Created;
                Sent = m.Sent;
                Delivered = m.Delivered;
                MessageText = m.MessageText;
                // The replacement also runs on the copied text, so a source whose text still holds
                // literal backslash-n sequences is converted here.
                MessageText = MessageText.Replace("\\n", "\n");
                Error = m.Error;
                OtherPart = m.OtherPart;
                ConversationId = m.ConversationId;

                // The event fires only after every field has been copied, so listeners see a
                // consistent state.
                if (InvalidateEvent != null)
                    InvalidateEvent(null);
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Message UpdateInfo", e, true);
            }
        }
    }
}
