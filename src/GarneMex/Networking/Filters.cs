/*
 * Holds parameters and lists. DisplayFilter and ConversationFilter wrap a parameter dictionary
 * that is empty by default. ConversationFilter and MessagesFilter collect conversation entries in
 * the order they are added, dropping nulls.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    public class DisplayFilter
    {
        public Dictionary<string, string> Parameters { get; private set; }

        /// <summary>
        /// Chains to the dictionary constructor with a fresh empty map, so Parameters is never null
        /// when this constructor is used.
        /// </summary>
        public DisplayFilter() : this(new Dictionary<string, string>()) { }

        public DisplayFilter(Dictionary<string, string> parameters)
        {
            Parameters = parameters;
        }
    }

    public class ConversationFilter
    {
        public Dictionary<string, string> Parameters { get; private set; }
        /// <summary>
        /// Different subclasses, such as Conversation or EmailMessage, can share this list through
        /// their common base.
        /// </summary>
        public List<ConversationBase> Conversations = new List<ConversationBase>();

        public ConversationFilter() : this(new Dictionary<string, string>()) { }

        public ConversationFilter(Dictionary<string, string> parameters)
        {
            Parameters = parameters;
        }

        public void AddConvo(ConversationBase convo)
        {
            if (convo != null)
            {
                Conversations.Add(convo);
            }
        }
    }

    public class MessagesFilter
    {
        public string Type { get; set; }
        public List<ConversationBase> Messages = new List<ConversationBase>();

        public void AddMessage(ConversationBase message)
        {
            if (message != null)
            {
                Messages.Add(message);
            }
        }
    }
}
