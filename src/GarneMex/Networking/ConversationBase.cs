/*
 * Models conversation entries on a shared key/value base. Call and voicemail messages also lift
 * out the callNumber entry. Email messages carry a body that is set afterwards from parsed XML.
 * Conversation pairs two numbers with a map of trunks filled through AddTrunk.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    // A message of a conversation, or a conversation itself.
    public class ConversationBase
    {
        /// <summary>
        /// Stores the given dictionary reference; for Conversation it is a new empty one.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        public ConversationBase(Dictionary<string, string> json)
        {
            Values = json;
        }
    }

    public class CallMessage : ConversationBase
    {
        public string CallNumber { get; set; }

        public CallMessage(Dictionary<string, string> json) : base(json)
        {
            // Null when the map has no callNumber key, which avoids the KeyNotFoundException the
            // indexer would throw.
            CallNumber = json.ContainsKey("callNumber") ? json["callNumber"] : null;
        }
    }

    // Not GarneMex.Voicemail.VoicemailMessage: the voicemail page's model.
    public class VoicemailMessage : ConversationBase
    {
        public string CallNumber { get; set; }

        public VoicemailMessage(Dictionary<string, string> json) : base(json)
        {
            CallNumber = json.ContainsKey("callNumber") ? json["callNumber"] : null;
        }
    }

    public class SMSMessage : ConversationBase
    {
        public SMSMessage(Dictionary<string, string> json) : base(json) { }
    }

    public class EmailMessage : ConversationBase
    {
        public string Body { get; private set; }

        /// <summary>
        /// Body stays null until SetEmailMessage is called.
        /// </summary>
        public EmailMessage(Dictionary<string, string> json) : base(json) { }

        public void SetEmailMessage(string parsedXml)
        {
            Body = parsedXml;
        }
    }

    // Not GarneMex.Messages.Conversation (chat/SMS): a conversation between two numbers over its trunks.
    public class Conversation : ConversationBase
    {
        public string Number1 { get; private set; }
        public string Number2 { get; private set; }
        public Dictionary<string, string> Trunks = new Dictionary<string, string>();

        public Conversation(string number1, string number2) : base(new Dictionary<string, string>())
        {
            Number1 = number1;
            Number2 = number2;
        }

        public void AddTrunk(string key, string value)
        {
            // The indexer adds a new key or overwrites an existing one, so adding a duplicate key
            // keeps only the last value.
            Trunks[key] = value;
        }
    }
}
