/*
 * Models call-history entries and orders active calls for display. A CallLog can be built from
 * JSON, from an XML element, or by copying another CallLog. After any of these, its readable date
 * is recomputed from the Unix start time. Per-call legs arrive separately through UpdateDetailInfo
 * as CallLogDetail objects. SortActiveCalls ranks live WebCall objects, putting the current
 * transfer target first, then ordering by state priority and start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GarneMex.Contacts;
using GarneMex.Queues;

namespace GarneMex.Calls
{
  public class CallLogDetail
  {
    public string From;
    public string To;
    public string Duration;
    public int Init;
    public int Connect;
    public int End;

    /// <summary>
    /// Fields read before a failing key keep their values and the rest stay at defaults, because
    /// the exception is reported rather than rethrown.
    /// </summary>
    public CallLogDetail(System.Json.JsonValue json)
    {
      try
      {
        From = ProgramManager.ParseJsonValue(json["from"]);
        To = ProgramManager.ParseJsonValue(json["to"]);
        Duration = ProgramManager.ParseJsonValue(json["duration"]);
        Init = ProgramManager.ParseJsonValueToInt(json["init"]);
        Connect = ProgramManager.ParseJsonValueToInt(json["connect"]);
        End = ProgramManager.ParseJsonValueToInt(json["end"]);
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallLogDetail Constructor", ex, true);
      }
    }
  }

  public class CallLog
  {
    public int InitEpoch = 0;
    public string OtherPartyNumber = "";
    public string OtherPartyName = "";
    public string Duration = "";
    public string AnsweredByNumber = "";
    public string AnsweredByName = "";
    public string CallId = "";
    public string State = "";
    public string AnsweredDate = "";

    /// <summary>
    /// Filled only by UpdateDetailInfo; none of the UpdateInfo overloads or constructors touch it.
    /// </summary>
    public List<CallLogDetail> details = new List<CallLogDetail>();

    /// <summary>
    /// Leaves AnsweredDate empty until an update or UpdateAnswerDate runs.
    /// </summary>
    public CallLog()
    {}

    public CallLog(System.Json.JsonValue json)
    {
      UpdateInfo(json);
    }

    public CallLog(XMLElement element)
    {
      try
      {
        OtherPartyNumber = element.Attribute("other_party_number").Value();
        OtherPartyName = element.Attribute("other_party_name").Value();
        Duration = element.Attribute("duration").Value();
        InitEpoch = element.Attribute("init_epoch").ValueAsInt();
        AnsweredByNumber = element.Attribute("answered_by_number").Value();
        AnsweredByName = element.Attribute("answered_by_name").Value();
        CallId = element.Attribute("callid").Value();
        State = element.Attribute("state").Value();
        UpdateAnswerDate();
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallLog Constructor", ex, true);
      }
    }

    /// <summary>
    /// Replaces the whole list with one detail per element of the given JSON collection.
    /// </summary>
    public void UpdateDetailInfo(System.Json.JsonValue json)
    {
      try
      {
        Console.WriteLine("Update Detail Info in Call log");
        Console.WriteLine(json.ToString());
        details.Clear();
        foreach( System.Json.JsonValue value in json )
        {
          details.Add(new CallLogDetail(value));
        }
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallLog UpdateDetailInfo", ex, true);
      }
    }

    public void UpdateInfo(System.Json.JsonValue json)
    {
      try
      {
        OtherPartyNumber = ProgramManager.ParseJsonValue(json["other_party_number"]);
        OtherPartyName = ProgramManager.ParseJsonValue(json["other_party_name"]);
        Duration = ProgramManager.ParseJsonValue(json["duration"]);
        InitEpoch = ProgramManager.ParseJsonValueToInt(json["init_epoch"]);
        AnsweredByNumber = ProgramManager.ParseJsonValue(json["answered_by_number"]);
        AnsweredByName = ProgramManager.ParseJsonValue(json["answered_by_name"]);
        CallId = ProgramManager.ParseJsonValue(json["callid"]);
        State = ProgramManager.ParseJsonValue(json["state"]);
        UpdateAnswerDate();
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallLog UpdateInfo", ex, true);
      }
    }

    /// <summary>
    /// Copies the summary fields but not the detail list, and recomputes AnsweredDate rather than
    /// copying it.
    /// </summary>
    public void UpdateInfo(CallLog calllog)
    {
      try
      {
        OtherPartyNumber = calllog.OtherPartyNumber;
        OtherPartyName = calllog.OtherPartyName;
        Duration = calllog.Duration;
        InitEpoch = calllog.InitEpoch;
        AnsweredByNumber = calllog.AnsweredByNumber;
        AnsweredByName = calllog.AnsweredByName;
        CallId = calllog.CallId;
        State = calllog.State;
        UpdateAnswerDate();
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallLog UpdateInfo", ex, true);
      }
    }

    public void UpdateAnswerDate()
    {
      AnsweredDate = InitEpochToDate(InitEpoch);
    }

    /// <summary>
    /// The 1970 base has Unspecified kind, which ToLocalTime treats as UTC. For example, 86400
    /// becomes 2 January 1970 00:00 UTC in local time, formatted with the current culture.
    /// </summary>
    public static string InitEpochToDate(int init_epoch)
    {
      DateTime unixDateStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
      unixDateStart = unixDateStart.AddSeconds(init_epoch).ToLocalTime();

      return unixDateStart.ToString();
    }
  }

  /// <summary>
  /// Sorts ascending, so lower priority numbers come first: an "active" call (1) sorts before a
  /// "hold" call (2).
  /// </summary>
  public class SortActiveCalls : IComparer<WebCall>
  {
    public Dictionary<string, int> StatusPriority = new Dictionary<string, int>();

    public SortActiveCalls()
    {
      StatusPriority.Add("active", 1);
      StatusPriority.Add("hold", 2);
      StatusPriority.Add("calling", 3);
      StatusPriority.Add("in_queue", 4);
    }

    /// <summary>
    /// An earlier StartTime wins between calls with the same state. A state missing from
    /// StatusPriority throws inside the try, and the catch reports it and returns 0, treating the
    /// pair as equal.
    /// </summary>
    public int Compare(WebCall a, WebCall b)
    {
      try
      {
        string sa = a.State();
        string sb = b.State();

        // Meest recente transfer destination boven aan
        if (ProgramManager.InTransferMode != null && b == ProgramManager.InTransferMode)
          return 1;

        if (ProgramManager.InTransferMode != null && a == ProgramManager.InTransferMode)
          return -1;

        if (StatusPriority[sa] > StatusPriority[sb])
          return 1;

        if (StatusPriority[sa] < StatusPriority[sb])
          return -1;

        if (a.StartTime > b.StartTime)
          return 1;

        if (a.StartTime < b.StartTime)
          return -1;

        return 0;
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("SortActiveCalls Compare", ex, true);
        return 0;
      }
    }
  }
}
