/*
 * Tests the static builders that turn the server's string maps and JSON text into call, event,
 * trunk, message, filter, rule and log objects, along with the DataDeserializer helpers. Map wraps
 * each value in a one-item list, or an empty list for null, which is the shape
 * BuildCallInformation, BuildMessageList, BuildFilter and BuildRisk take. The call, event, message
 * and trunk builders take flat string dictionaries instead. Tests assert the parsed fields, that
 * unknown types are skipped and how empty input behaves. The collection attribute keeps them from
 * running in parallel with other tests in the same collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneMex.Networking;
using GarneMex.Utility;
using Xunit;

namespace PeldaTro.Tests
{
    // The networking layer: call and message models built from the server's maps.
    [Collection("ProgramManager's statics")]
    public class NetworkingTests
    {
        static Dictionary<string, List<string>> Map(params string[] keyValues)
        {
            var map = new Dictionary<string, List<string>>();
            // Reads the arguments as key, value pairs, so an odd count throws on the missing
            // value; a repeated key keeps its last value.
            for (int i = 0; i < keyValues.Length; i += 2)
                map[keyValues[i]] = keyValues[i + 1] == null ? new List<string>() : new List<string> { keyValues[i + 1] };
            return map;
        }

        /// <summary>
        /// A minimal IResponse, so HasWorkingResponseCode can be given a bare status code.
        /// </summary>
        class Response : IResponse
        {
            public int ResponseCode { get; set; }
        }

        [Fact]
        public void BuildCallReadsTheCallMap()
        {
            var call = CallsApi.BuildCall(new Dictionary<string, string>
            {
                { "id", "17" }, { "orderId", "2" }, { "transferOrderId", "" }, { "localPartyId", "201" }, { "remotePartyId", "0701234567" },
                { "state", "Finished" }, { "callingNumber", "201" }, { "calledNumber", "0701234567" }, { "transferingNumber", "202" },
                { "unTransferedCallId", "16" }, { "transferedCallId", "18" }, { "timestamp", "2024-05-01 10:00:00" },
                { "groupCallId", "5" }, { "isConnected", "true" }, { "type", "outgoing" },
            });
            // Expected values follow the property order; the empty transferOrderId and the absent
            // onHold both read as 0.
            Assert.Equal(new object[] { 17, 2, 0, "201", "0701234567", "Finished", 0, "201", "0701234567", "202", 16, 18, "2024-05-01 10:00:00", 5, true, "outgoing" },
                new object[] { call.Id, call.Order, call.TransferOrder, call.LocalParty, call.RemoteParty, call.State, call.OnHold, call.CallingNumber, call.CalledNumber,
                    call.TransferingNumber, call.UnTransferedCallId, call.TransferedCallId, call.TimeStamp, call.GroupCallId, call.IsConnected, call.CurrentType });
            Assert.True(call.HasFinished);

            // A map with only id, state and onHold still builds; onHold 1 reads as 1, and a
            // ringing state does not count as finished.
            var ringing = CallsApi.BuildCall(new Dictionary<string, string> { { "id", "18" }, { "state", "ringing" }, { "onHold", "1" } });
            Assert.False(ringing.HasFinished);
            Assert.Equal(1, ringing.OnHold);
        }

        [Fact]
        public void BuildCallInformationReadsTheQueryAndTheEvents()
        {
            // Each map value is itself JSON: the query's data entries are key=value strings, and
            // the result's events array holds the events.
            var info = CallsApi.BuildCallInformation(Map(
                "query", "{\"serialized\":[],\"data\":[\"callId=17\",\"user=201\"]}",
                "result", "{\"serialized\":true,\"events\":[{\"type\":\"START\",\"number\":\"201\"},{\"type\":\"NOT_AN_EVENT\"},{\"type\":\"TRANSFER_TO_NUMBER\",\"number\":\"0701234567\",\"order\":3},{\"type\":\"RELEASE\"}]}"));

            Assert.Equal(new Dictionary<string, string> { { "callId", "17" }, { "user", "201" } }, info.Query);
            // The unknown event type is dropped, so three of the four entries remain and the
            // transfer event sits at index 1.
            Assert.Equal(new[] { typeof(CallStart), typeof(CallTransferToNumber), typeof(CallRelease) }, info.Events.Select(e => e.GetType()));
            Assert.Equal("0701234567", info.Events[1].Values["number"]);
            // The numeric order 3 is expected back as the string 3 in Values.
            Assert.Equal("3", info.Events[1].Values["order"]);

            // A map with no query and an empty events array still builds, with an empty event
            // list.
            Assert.Empty(CallsApi.BuildCallInformation(Map("result", "{\"serialized\":true,\"events\":[]}")).Events);
        }

        /// <summary>
        /// Each type string maps to one event class, and extra keys such as digits stay in Values
        /// whatever the type.
        /// </summary>
        [Theory]
        [InlineData("START", typeof(CallStart))]
        [InlineData("TRANSFER_TO_LOCAL_PARTY", typeof(CallTransferToLocal))]
        [InlineData("TRANSFER_TO_NUMBER", typeof(CallTransferToNumber))]
        [InlineData("TRANSFER_STARTED", typeof(CallTransferStart))]
        [InlineData("TRANSFER_AT_HAND", typeof(CallTransferAtHand))]
        [InlineData("TRANSFER_SPECIFIC_CALL", typeof(CallTransferSpecific))]
        [InlineData("INITIATET_TRANSFER_STARTED", typeof(CallTransferInitiateStart))]
        [InlineData("TRANSFER_FAILED", typeof(CallTransferFail))]
        [InlineData("TRANSFER_COMPLETED", typeof(CallTransferComplete))]
        [InlineData("CONFERENCE", typeof(CallConference))]
        [InlineData("DTMF", typeof(CallDtmf))]
        [InlineData("RELEASE", typeof(CallRelease))]
        [InlineData("RECEIVE_CALL", typeof(CallReceive))]
        [InlineData("PLAY_ANNOUNCEMENT", typeof(CallPlayAnnouncement))]
        public void BuildCallEventPicksTheEventByType(string type, Type expected)
        {
            var json = new Dictionary<string, string> { { "type", type }, { "digits", "12#" } };
            var callEvent = CallsApi.BuildCallEvent(json);
            Assert.IsType(expected, callEvent);
            Assert.Equal("12#", callEvent.Values["digits"]);
        }

        [Fact]
        public void BuildTrunkSummaryInfoGivesACallTrunkPerTrunk()
        {
            // The ids arrive once as a string and once as a number; both are expected back as
            // strings.
            var trunks = CallsApi.BuildTrunkSummaryInfo(Map("result", "{\"trunks\":[{\"id\":\"1\",\"name\":\"Main\"},{\"id\":2,\"name\":\"Backup\"}]}"));
            Assert.Equal(new[] { "Main", "Backup" }, trunks.Select(t => t.Values["name"]));
            Assert.Equal("2", trunks[1].Values["id"]);
            Assert.Empty(CallsApi.BuildTrunkSummaryInfo(Map("result", "{\"trunks\":[]}")));
        }

        [Fact]
        public void BuildMessageGivesAMessageOfEachTypeWithNiceNumbers()
        {
            var call = Assert.IsType<CallMessage>(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "call" }, { "callNumber", "+46812345678" } }));
            Assert.Equal("08-123 456 78", call.CallNumber); // a Swedish number, the user being in SE
            var voicemail = Assert.IsType<VoicemailMessage>(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "voicemail" }, { "callNumber", "+4722123456" } }));
            Assert.Equal("+47 22 12 34 56", voicemail.CallNumber); // a foreign one keeps its country code
            // A short internal number is left unformatted.
            var extension = Assert.IsType<CallMessage>(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "call" }, { "callNumber", "201" } }));
            Assert.Equal("201", extension.CallNumber);
            var sms = Assert.IsType<SMSMessage>(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "sms" }, { "text", "hi" } }));
            Assert.Equal("hi", sms.Values["text"]);
            var email = Assert.IsType<EmailMessage>(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "email" }, { "emailParsedXml", "<p>Hello</p>" } }));
            Assert.Equal("<p>Hello</p>", email.Body);
            // An unknown messageType, or none at all, gives null.
            Assert.Null(MessagesApi.BuildMessage(new Dictionary<string, string> { { "messageType", "fax" } }));
            Assert.Null(MessagesApi.BuildMessage(new Dictionary<string, string>()));
        }

        [Fact]
        public void BuildMessageListReadsTypeAndMessages()
        {
            // The fax entry is dropped, leaving two messages, and the call's number is formatted
            // as in BuildMessage.
            var list = MessagesApi.BuildMessageList(Map(
                "filter", "{\"serialized\":[],\"data\":[\"unread=1\"]}",
                "type", "sms",
                "messages", "{\"serialized\":true,\"messages\":[{\"messageType\":\"sms\",\"text\":\"hi\"},{\"messageType\":\"call\",\"callNumber\":\"+46812345678\"},{\"messageType\":\"fax\"}]}"));
            Assert.Equal("sms", list.Type);
            Assert.Equal(new[] { typeof(SMSMessage), typeof(CallMessage) }, list.Messages.Select(m => m.GetType()));
            Assert.Equal("08-123 456 78", ((CallMessage)list.Messages[1]).CallNumber);
        }

        [Fact]
        public void BuildFilterReadsParametersAndConversationsWithTrunks()
        {
            // trunks is a JSON object encoded as a string inside the conversation; its numeric
            // call value comes back as the string 7.
            var filter = MessagesApi.BuildFilter(Map(
                "filter", "{\"serialized\":[],\"data\":[\"number=201\"]}",
                "conversations", "{\"serialized\":true,\"conversations\":[" +
                    "{\"number1\":\"201\",\"number2\":\"+46812345678\",\"trunks\":\"{\\\"sms\\\":\\\"5\\\",\\\"call\\\":7}\"}," +
                    "{\"number1\":\"202\",\"number2\":\"+4722123456\"}]}"));
            Assert.Equal("201", filter.Parameters["number"]);
            var convos = filter.Conversations.Cast<Conversation>().ToList();
            Assert.Equal(new[] { "201", "202" }, convos.Select(c => c.Number1));
            // number2 gets the national or international formatting, while number1, an extension,
            // stays as it is.
            Assert.Equal(new[] { "08-123 456 78", "+47 22 12 34 56" }, convos.Select(c => c.Number2));
            Assert.Equal(new Dictionary<string, string> { { "sms", "5" }, { "call", "7" } }, convos[0].Trunks);
            // A conversation without trunks gets an empty map rather than null.
            Assert.Empty(convos[1].Trunks);
        }

        [Fact]
        public void BuildTrunkPicksTheTrunkByConversationType()
        {
            Assert.IsType<CallTrunk>(MessagesApi.BuildTrunk(new Dictionary<string, string> { { "conversationType", "call" } }));
            Assert.IsType<VoicemailTrunk>(MessagesApi.BuildTrunk(new Dictionary<string, string> { { "conversationType", "voicemail" } }));
            Assert.IsType<SMSTrunk>(MessagesApi.BuildTrunk(new Dictionary<string, string> { { "conversationType", "sms" } }));
            // Keys beyond conversationType, such as address, are kept in Values.
            var email = Assert.IsType<EmailTrunk>(MessagesApi.BuildTrunk(new Dictionary<string, string> { { "conversationType", "email" }, { "address", "a@b.se" } }));
            Assert.Equal("a@b.se", email.Values["address"]);
            Assert.Null(MessagesApi.BuildTrunk(new Dictionary<string, string> { { "conversationType", "fax" } }));
        }

        [Fact]
        public void BuildRuleRiskAndLogMessages()
        {
            // Takes list values directly, and each number comes back wrapped in an object exposing
            // PhoneNumber.
            var rule = MessagesApi.BuildRule(new Dictionary<string, List<string>> { { "ExceptPhoneNumbers", new List<string> { "201", "202" } }, { "AppliesTo", new List<string> { "+46812345678" } } });
            Assert.Equal(new[] { "201", "202" }, rule.ExceptPhoneNumbers.Select(n => n.PhoneNumber));
            Assert.Equal(new[] { "+46812345678" }, rule.AppliesTo.Select(n => n.PhoneNumber));

            // printStackTraceLevel has an empty list, and the test expects the value 4 for it.
            var risk = MessagesApi.BuildRisk(Map("printMessageLevel", "2", "printStackTraceLevel", null));
            Assert.Equal(2, risk.PrintMessages);
            Assert.Equal(4, risk.PrintStackTraces);

            // Each data entry is a JSON object inside a string; numbers come back as strings, and
            // missing keys are simply absent.
            var log = MessagesApi.BuildLogMessages(Map("messages", "{\"data\":[\"{\\\"level\\\":2,\\\"text\\\":\\\"hi\\\"}\",\"{\\\"text\\\":\\\"bye\\\"}\"]}"));
            Assert.Equal(new[] { new Dictionary<string, string> { { "level", "2" }, { "text", "hi" } }, new Dictionary<string, string> { { "text", "bye" } } }, log);
        }

        [Fact]
        public void DataDeserializerRejectsBadResponseCodesAndReadsSerializedMaps()
        {
            // Only 200 passes; the redirect, client error and server error codes all give false.
            Assert.True(DataDeserializer.HasWorkingResponseCode(new Response { ResponseCode = 200 }));
            Assert.False(DataDeserializer.HasWorkingResponseCode(new Response { ResponseCode = 302 }));
            Assert.False(DataDeserializer.HasWorkingResponseCode(new Response { ResponseCode = 404 })); // reported, not thrown
            Assert.False(DataDeserializer.HasWorkingResponseCode(new Response { ResponseCode = 500 }));

            Assert.Equal(new[] { "a", "b" }, DataDeserializer.GetRobustList("{\"data\":[\"a\",\"b\"]}"));
            // A null input gives an empty list, and an empty string deserializes to an empty map.
            Assert.Empty(DataDeserializer.GetRobustList(null));
            Assert.Empty(DataDeserializer.Deserialize(""));
            var map = DataDeserializer.Deserialize("{\"count\":2,\"rows\":[{\"id\":1,\"tags\":[\"x\"]}]}");
            // Top-level numbers come back as long, and arrays of objects as lists of string maps
            // with nested arrays kept as JSON text.
            Assert.Equal(2L, map["count"]);
            Assert.Equal(new[] { new Dictionary<string, string> { { "id", "1" }, { "tags", "[\"x\"]" } } }, (List<Dictionary<string, string>>)map["rows"]);
            // Turns a map back into JSON text; an empty map gives null.
            Assert.Equal("{\"id\":\"1\"}", DataDeserializer.DeserializeJson(new Dictionary<string, string> { { "id", "1" } }));
            Assert.Null(DataDeserializer.DeserializeJson(new Dictionary<string, string>()));
        }
    }
}
