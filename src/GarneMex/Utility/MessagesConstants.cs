/*
 * Gathers, as compile-time constants, the string keys of message and conversation maps and the
 * values of the message type key, so code that writes a map and code that reads it share one
 * spelling. Const values are copied into the code that uses them at compile time.
 */
using System;

namespace GarneMex.Utility
{
    // Keys of the messages and conversations maps.
    public static class MessagesConstants
    {
        public const string MessageType = "messageType";
        public const string EmailParsedXml = "emailParsedXml";
        public const string Conversations = "conversations";
        public const string Number1 = "number1";
        public const string Number2 = "number2";
        public const string Trunks = "trunks";
        public const string ConversationType = "conversationType";
    }

    // Values of MessagesConstants.MessageType.
    public static class MessageTypes
    {
        public const string Call = "call";
        public const string VoiceMail = "voicemail";
        public const string Sms = "sms";
        public const string Email = "email";
    }
}
