/*
 * Static builders that turn server data into message-side models: rules, message lists,
 * conversation filters, risk levels and log entries. The list-shaped inputs are dictionaries of
 * string lists whose first element holds serialized JSON. DataDeserializer unpacks that JSON, and
 * each object in the resulting list goes to BuildMessage or BuildConversation, which choose a
 * concrete type from a type field. Phone numbers on call, voicemail and conversation records are
 * reformatted through PhoneNumberConverter and NumberUtil using Constants.CountryCode. No state is
 * shared, so call order does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneMex.Utility;
using Newtonsoft.Json;
using GarneMex.Messages;
using PhoneNumbers;

namespace GarneMex.Networking
{
    public class MessagesApi
    {
        public MessagesApi()
        {

        }


        /// <summary>
        /// Every string in ExceptPhoneNumbers and AppliesTo becomes a Number on the new Rule. A key
        /// that is missing, null or empty adds nothing, so with no input a Rule with empty lists
        /// comes back.
        /// </summary>
        public static Rule BuildRule(Dictionary<string, List<string>> json)
        {
            Rule newRule = new Rule();
            var exceptPhoneNumbers = new List<string>();
            var appliesTo = new List<string>();

            if (json.ContainsKey("ExceptPhoneNumbers") && json["ExceptPhoneNumbers"] != null)
            {
                var exceptPhoneNumbersList = json["ExceptPhoneNumbers"];
                if (exceptPhoneNumbersList.Count > 0)
                    exceptPhoneNumbers.AddRange(exceptPhoneNumbersList);
            }
            if (json.ContainsKey("AppliesTo") && json["AppliesTo"] != null)
            {
                var appliesToList = json["AppliesTo"];
                if (appliesToList.Count > 0)
                    appliesTo.AddRange(appliesToList);
            }

            foreach (var exceptPhoneNumber in exceptPhoneNumbers)
            {
                newRule.ExceptPhoneNumbers.Add(new Number(exceptPhoneNumber));
            }
            foreach (var appliesphone in appliesTo)
            {
                newRule.AppliesTo.Add(new Number(appliesphone));
            }
            return newRule;
        }


        /// <summary>
        /// Reads only the first element of "type" and of "messages". The messages string must
        /// contain "serialized" and hold a JSON object whose "messages" array of objects is turned
        /// into messages, in order.
        /// </summary>
        public static MessagesFilter BuildMessageList(Dictionary<string,List<string>> dictionary)
        {
            MessagesFilter messages = new MessagesFilter();
            DisplayFilter filter = new DisplayFilter();

            var filterList = dictionary.ContainsKey("filter") ? dictionary["filter"] : new List<string>();
            if (filterList.Count > 0)
            {
                if (filterList[0].Contains("serialized"))
                {
                    filter = new DisplayFilter(ParameterBuilder.BuildParameterDict(DataDeserializer.GetRobustList(filterList[0])));
                }
            }

            var typeList = dictionary.ContainsKey("type") ? dictionary["type"] : new List<string>();
            if (typeList.Count > 0)
            {
                messages.Type = typeList[0];
            }

            var newmessageList = dictionary.ContainsKey("messages") ? dictionary["messages"] : null;
            if (newmessageList != null)
            {
                if (newmessageList.Count > 0)
                {
                    if (newmessageList[0].Contains("serialized"))
                    {
                        var dict = DataDeserializer.Deserialize(newmessageList[0]);

                        if (dict.ContainsKey("messages"))
                        {
                            // The cast succeeds only because Deserialize converts arrays of
                            // objects to List<Dictionary<string,string>>; with any other shape no
                            // messages are added.
                            var data = dict["messages"] as List<Dictionary<string, string>>;
                            if (data != null)
                            {
                                if (data.Count > 0)
                                {
                                    var messagesDictList = data as List<Dictionary<string, string>>;
                                    foreach (var messagesDict in messagesDictList)
                                    {
                                        // A message with an unknown type comes back from
                                        // BuildMessage as null and is added as such.
                                        messages.AddMessage(MessagesApi.BuildMessage(messagesDict));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return messages;

        }

        /// <summary>
        /// Chooses the message class from the MessageType value, so the case labels must be
        /// compile-time constants. A missing key or an unknown type returns null.
        /// </summary>
        public static ConversationBase BuildMessage(Dictionary<string, string> json)
        {
            if (json.ContainsKey(MessagesConstants.MessageType))
            {
                switch (json[MessagesConstants.MessageType])
                {
                    case MessageTypes.Call:
						var callmessage = new CallMessage(json);
						// The E.164 number is reformatted for display only when the converter
						// returns a candidate; a null result leaves CallNumber as it was received.
						var converted = PhoneNumberConverter.GetCandidateNumberFromE164(callmessage.CallNumber,Constants.CountryCode);

						if (converted != null)
						{
							callmessage.CallNumber = NumberUtil.GetNiceCandidateNumberSimpleCountry(converted.Normalized, converted.Country);
						}
						return callmessage;
                    case MessageTypes.VoiceMail:
						var voicemail = new VoicemailMessage(json);
						var convertedvoicemail = PhoneNumberConverter.GetCandidateNumberFromE164(voicemail.CallNumber,Constants.CountryCode);

						if (convertedvoicemail != null)
						{
							voicemail.CallNumber = NumberUtil.GetNiceCandidateNumberSimpleCountry(convertedvoicemail.Normalized, convertedvoicemail.Country);
						}
						return voicemail;
                    case MessageTypes.Sms:
                        return new SMSMessage(json);
                    case MessageTypes.Email:
                        var emailMessage = new EmailMessage(json);
                        // The indexer throws KeyNotFoundException when the EmailParsedXml key is
                        // absent, so email records must carry it.
                        emailMessage.SetEmailMessage(json[MessagesConstants.EmailParsedXml]);
                        return emailMessage;
                }
                return null;
            }
            return null;

        }


        /// <summary>
        /// Each level is parsed from the first list element, and an empty list gives 4. A missing
        /// key leaves the RiskLevel default untouched, and non-numeric text makes int.Parse throw.
        /// </summary>
        public static RiskLevel BuildRisk(Dictionary<string,List<string>> json)
        {
            var newLevel = new RiskLevel();
            if (json.ContainsKey("printMessageLevel"))
            {
                var printeMessageList = json["printMessageLevel"];

                if (printeMessageList.Count > 0)
                    newLevel.PrintMessages = int.Parse(printeMessageList[0]);
                else
                    newLevel.PrintMessages = 4;
            }

            if (json.ContainsKey("printStackTraceLevel"))
            {
                var stackTraceList = json["printStackTraceLevel"];

                if (stackTraceList.Count > 0)
                    newLevel.PrintStackTraces = int.Parse(stackTraceList[0]);
                else
                    newLevel.PrintStackTraces = 4;
            }


            return newLevel;
        }

        /// <summary>
        /// The first "messages" string is a JSON object whose "data" array holds one JSON object
        /// string per log entry. Each entry becomes a dictionary with its values converted to
        /// strings. Example: an entry {"level":3,"text":"x"} gives level "3" and text "x".
        /// </summary>
        public static List<Dictionary<string, string>> BuildLogMessages(Dictionary<string,List<string>> json )
        {
            var list = new List<Dictionary<string, string>>();
            if (json.ContainsKey("messages"))
            {
                var stackTraceList = json["messages"];

                if (stackTraceList.Count > 0)
                {
                    var messages = DataDeserializer.GetRobustList(stackTraceList[0]);

                    foreach (var message in messages)
                    {
                        list.Add(DataDeserializer.Deserialize(message).ToDictionary(kv => kv.Key, kv => Convert.ToString((object)kv.Value)));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Starts from an empty ConversationFilter and replaces it with one built from the
        /// serialized "filter" parameters before any conversations are added. Because of that
        /// order, the conversations end up on the returned filter either way.
        /// </summary>
        public static ConversationFilter BuildFilter(Dictionary<string,List<string>> json)
        {
            ConversationFilter filter = new ConversationFilter();

            var filterList = json.ContainsKey("filter") ? json["filter"] : null;

            if (filterList != null)
            {
                if (filterList.Count > 0)
                {
                    if (filterList[0].Contains("serialized"))
                    {
                        filter = new ConversationFilter(ParameterBuilder.BuildParameterDict(DataDeserializer.GetRobustList(filterList[0])));
                    }
                }
            }

            var newconvoList = json.ContainsKey("conversations") ? json["conversations"] : null;

            if (newconvoList != null)
            {
                if (newconvoList.Count > 0)
                {
                    if (newconvoList[0].Contains("serialized"))
                    {
                        var dict = DataDeserializer.Deserialize(newconvoList[0]);

                        if (dict.ContainsKey(MessagesConstants.Conversations))
                        {

                            var data = dict[MessagesConstants.Conversations] as List<Dictionary<string, string>>;

                            if (data != null)
                            {
                                if (data.Count > 0)
                                {
                                    var convosDictList = data as List<Dictionary<string, string>>;
                                    foreach (var convoDict in convosDictList)
                                    {
                                        // Each object in the conversations array becomes one
                                        // conversation through BuildConversation, in array order.
                                        filter.AddConvo(MessagesApi.BuildConversation(convoDict));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return filter;

        }

        /// <summary>
        /// Number1 is kept as received when it is non-empty. Number2 goes through NumberUtil with
        /// the default country code whenever its key exists, even if its text is empty.
        /// </summary>
        public static ConversationBase BuildConversation(Dictionary<string, string> json)
        {

			string number1 = string.Empty;
			if (json.ContainsKey(MessagesConstants.Number1))
			{
				var number1List = json[MessagesConstants.Number1];
				if (number1List.Length > 0)
				{
					number1 = number1List;
				}
			}

			string number2 = string.Empty;
			if (json.ContainsKey(MessagesConstants.Number2))
			{
				var number2E164 = json[MessagesConstants.Number2];
				number2 = NumberUtil.GetNiceCandidateNumberSimpleCountry(number2E164, Constants.CountryCode);
			}
				
			var convo = new Conversation(number1,number2);

			// The trunks value is itself a JSON object string, and each property becomes one trunk
			// entry keyed by its name, with the value converted to a string. An empty string
			// deserializes to an empty dictionary and adds no trunks.
			var trunks = json.ContainsKey(MessagesConstants.Trunks) ? DataDeserializer.Deserialize(json[MessagesConstants.Trunks]) : null;
			if (trunks != null)
			{
				foreach (var kv in trunks)
				{
					convo.AddTrunk(kv.Key, Convert.ToString((object)kv.Value));
				}
			}
				
            return convo;






        }

        /// <summary>
        /// Matches the lower-case conversation type names exactly; any other value or a missing key
        /// returns null.
        /// </summary>
        public static TrunkBase BuildTrunk(Dictionary<string, string> json)
        {
            if (json.ContainsKey(MessagesConstants.ConversationType))
            {
                switch (json[MessagesConstants.ConversationType])
                {
                    case "call":
                        return new CallTrunk(json);
                    case "voicemail":
                        return new VoicemailTrunk(json);
                    case "sms":
                        return new SMSTrunk(json);
                    case "email":
                        return new EmailTrunk(json);
                }
                return null;
            }
            return null;

        }
    }
}
