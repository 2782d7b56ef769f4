/*
 * Static builders that turn string-keyed server data into call model objects. BuildCall copies
 * flat string fields onto a Call. BuildCallInformation and BuildTrunkSummaryInfo take dictionaries
 * of string lists, read the first element of a key and pass that serialized JSON through
 * DataDeserializer. They then hand each object in the resulting list to BuildCallEvent or the
 * CallTrunk constructor, and BuildCallEvent picks a CallEvent subclass from the "type" value. None
 * of the methods keep state, so they can be called in any order, and the instance constructor is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneMex.Utility;
using Newtonsoft.Json;
using GarneMex.Calls;

namespace GarneMex.Networking
{
    public class CallsApi
    {
        public CallsApi()
        {

        }


        /// <summary>
        /// A known key is copied only when it is present and non-empty, so absent fields keep the
        /// Call's defaults. Numeric fields go through int.Parse and throw FormatException on
        /// non-numeric text. Example: {"id":"42","state":"Finished","onHold":""} gives Id 42 and
        /// State "Finished", calls CallHasFinished, and sets OnHold to 0.
        /// </summary>
        public static Call BuildCall(Dictionary<string,string> json)
        {
            var newCall = new Call();
            if (json.ContainsKey("id"))
            {
                var idList = json["id"];
                if (idList.Length > 0 )
                {
                    newCall.Id = int.Parse(idList);
                }
            }
            if (json.ContainsKey("orderId"))
            {
                var orderIdList = json["orderId"];
                if (orderIdList.Length > 0)
                {
                    newCall.Order = int.Parse(orderIdList);
                }
            }
            if (json.ContainsKey("transferOrderId"))
            {
                var transferOrderIdList = json["transferOrderId"];
                if (transferOrderIdList.Length > 0)
                {
                    newCall.TransferOrder = int.Parse(transferOrderIdList);
                }
            }
            if (json.ContainsKey("localPartyId"))
            {
                var localPartyIdList = json["localPartyId"];
                if (localPartyIdList.Length > 0)
                {
                    newCall.LocalParty = localPartyIdList;
                }
            }
            if (json.ContainsKey("remotePartyId"))
            {
                var remotePartyIdList = json["remotePartyId"];
                if (remotePartyIdList.Length > 0)
                {
                    newCall.RemoteParty = remotePartyIdList;
                }
            }
            if (json.ContainsKey("state"))
            {
                var stateList = json["state"];
                if (stateList.Length > 0)
                {
                    newCall.State = stateList;
                    // The comparison is made after lower-casing, so "FINISHED" and "finished" both
                    // mark the call as finished, while State keeps the casing it was sent with.
                    if (newCall.State.ToLower() == "finished")
                    {
                        newCall.CallHasFinished();
                    }
                }
            }
            // OnHold is the one field given an explicit value in every case: 0 when the key is
            // missing or its text is empty.
            if (json.ContainsKey("onHold"))
            {
                var onHoldList = json["onHold"];
                if (onHoldList.Length > 0)
                {
                    newCall.OnHold = int.Parse(onHoldList);
                }
                else
                {
                    newCall.OnHold = 0;
                }
            }
            else
            {
                newCall.OnHold = 0;
            }
            if (json.ContainsKey("callingNumber"))
            {
                var callingNumberList = json["callingNumber"];
                if (callingNumberList.Length > 0)
                {
                    newCall.CallingNumber = callingNumberList;
                }
            }
            if (json.ContainsKey("calledNumber"))
            {
                var calledNumberList = json["calledNumber"];
                if (calledNumberList.Length > 0)
                {
                    newCall.CalledNumber = calledNumberList;
                }
            }
            if (json.ContainsKey("transferingNumber"))
            {
                var transferNumberList = json["transferingNumber"];
                if (transferNumberList.Length > 0)
                {
                    newCall.TransferingNumber = transferNumberList;
                }
            }
            if (json.ContainsKey("unTransferedCallId"))
            {
                var unTransferedCallIdList = json["unTransferedCallId"];
                if (unTransferedCallIdList.Length > 0)
                {
                    newCall.UnTransferedCallId = int.Parse(unTransferedCallIdList);
                }
            }
            if (json.ContainsKey("transferedCallId"))
            {
                var transferedCallIdList = json["transferedCallId"];
                if (transferedCallIdList.Length > 0)
                {
                    newCall.TransferedCallId = int.Parse(transferedCallIdList);
                }
            }
            if (json.ContainsKey("timestamp"))
            {
                var timestampList = json["timestamp"];
                if (timestampList.Length > 0)
                {
                    newCall.TimeStamp = timestampList;
                }
            }
            if (json.ContainsKey("groupCallId"))
            {
                var groupCallIdList = json["groupCallId"];
                if (groupCallIdList.Length > 0)
                {
                    newCall.GroupCallId = int.Parse(groupCallIdList);
                }
            }
            if (json.ContainsKey("isConnected"))
            {
                var isConnectedList = json["isConnected"];
                if (isConnectedList.Length > 0)
                {
                    // bool.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else, such as "1".
                    newCall.IsConnected = bool.Parse(isConnectedList);
                }
            }
            // Unlike the other keys, type is copied even when it is an empty string.
            if (json.ContainsKey("type"))
            {
                newCall.CurrentType = json["type"];
            }
            return newCall;
            //Deserialize and return CallInfo(Events returned)
        }



        /// <summary>
        /// Only the first string of "query" and of "result" is read, and only when it contains
        /// "serialized" and is longer than 30 characters. A shorter or unmarked value leaves Query
        /// unset and adds no events.
        /// </summary>
        public static CallInformation BuildCallInformation(Dictionary<string,List<string>> json)
        {
            var newInfo = new CallInformation();
            if (json.ContainsKey("query"))
            {
                var queryList = json["query"];
                if (queryList.Count > 0)
                {
                    var query = queryList[0];

                    if (query.Contains("serialized"))
                    {
                        if (query.Length > 30)
                        {
                            // The query string is read as a JSON object with a "data" array of
                            // strings, which ParameterBuilder turns into the Query dictionary.
                            newInfo.Query = ParameterBuilder.BuildParameterDict(DataDeserializer.GetRobustList(query));                        
                        }
                    }
                }
            }
            if(json.ContainsKey("result"))
            {
                var resultList = json["result"];
                if (resultList.Count > 0)
                {
                    var result = resultList[0];
                    if (result.Contains("serialized"))
                    {
                        if (result.Length > 30)
                        {
                            var resultDict = DataDeserializer.Deserialize(resultList[0]);

                            if (resultDict.ContainsKey("events"))
                            {
                                // Deserialize has already turned an array of JSON objects into
                                // List<Dictionary<string,string>>; any other shape makes the cast
                                // give null, and no events are added.
                                var data = resultDict["events"] as List<Dictionary<string, string>>;
                                var eventList = data as List<Dictionary<string, string>>;

                                if (data != null)
                                {
                                    if (data.Count > 0)
                                    {
                                        foreach (var eventDict in eventList)
                                        {
                                            // An event whose type BuildCallEvent does not
                                            // recognise comes back as null and is passed to
                                            // AddEvent as is.
                                            newInfo.AddEvent(CallsApi.BuildCallEvent(eventDict));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return newInfo;
        }

        /// <summary>
        /// Maps the exact, case-sensitive "type" value to a CallEvent subclass and hands the whole
        /// dictionary to its constructor; a missing key or any other value returns null.
        /// </summary>
        public static CallEvent BuildCallEvent(Dictionary<string,string> json)
        {
            if (json.ContainsKey("type"))
            {
                switch (json["type"])
                {
                    case "START":
                        return new CallStart(json);
                    case "TRANSFER_TO_LOCAL_PARTY":
                        return new CallTransferToLocal(json);
                    case "TRANSFER_TO_NUMBER":
                        return new CallTransferToNumber(json);
                    case "TRANSFER_STARTED":
                        return new CallTransferStart(json);
                    case "TRANSFER_AT_HAND":
                        return new CallTransferAtHand(json);
                    case "TRANSFER_SPECIFIC_CALL":
                        return new CallTransferSpecific(json);
                    case "INITIATET_TRANSFER_STARTED":
                        return new CallTransferInitiateStart(json);
                    case "TRANSFER_FAILED":
                        return new CallTransferFail(json);
                    case "TRANSFER_COMPLETED":
                        return new CallTransferComplete(json);
                    case "CONFERENCE":
                        return new CallConference(json);
                    case "DTMF":
                        return new CallDtmf(json);
                    case "RELEASE":
                        return new CallRelease(json);
                    case "RECEIVE_CALL":
                        return new CallReceive(json);
                    case "PLAY_ANNOUNCEMENT":
                        return new CallPlayAnnouncement(json);
                }
                return null;
            }
            return null;
            //Use type given in dictionary to determine type of call event to return
        }


        /// <summary>
        /// Reads the first "result" string without the "serialized" and length checks used in
        /// BuildCallInformation. An empty string deserializes to an empty dictionary and gives an
        /// empty list. Each object in "trunks" becomes one CallTrunk, in array order.
        /// </summary>
        public static List<CallTrunk> BuildTrunkSummaryInfo(Dictionary<string,List<string>> json)
        {
            var list = new List<CallTrunk>();
            if (json.ContainsKey("result"))
            {
                var result = json["result"];
                if (result.Count > 0)
                {
                    var resultDict = DataDeserializer.Deserialize(result[0]);
                    if (resultDict.ContainsKey("trunks"))
                    {
                        var trunks = resultDict["trunks"];
                        // A trunks value that is not an array made entirely of objects stays a raw
                        // JSON token, so the cast gives null and the list is returned empty.
                        var trunkDictList = trunks as List<Dictionary<string, string>>;
                        if (trunkDictList != null)
                        {
                            foreach (var trunkDict in trunkDictList)
                            {
                                list.Add(new CallTrunk(trunkDict));
                            }
                        }
                    }
                }
            }
            return list;

        }


    }
}
