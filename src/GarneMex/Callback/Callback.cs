/*
 * Keeps a client-side model of callback cases and their categories, filled from JSON objects and
 * refreshed in place by calling UpdateInfo again. Each UpdateInfo stores the serialized input and
 * returns early when identical content arrives, so InvalidateEvent fires only after a real change.
 * A case rebuilds its owners, attachments and comments on every refresh. Its display helpers
 * combine those lists with the current user's extension, rights and category membership to pick a
 * status keyword and a list of localized action labels. Parsing errors are caught and reported
 * through ProgramManager.ReportException instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using GarneMex.Contacts;
using GarneMex.Queues;

namespace GarneMex.Callback
{
  public class CallbackCase
  {
    /// <summary>
    /// Serialized form of the last JSON applied, compared on each UpdateInfo to skip unchanged
    /// refreshes.
    /// </summary>
    private string jsonString;
    public string Id;
    public string Announced;
    public string CaseColor;
    public string CategoryDescription;
    public string CategoryId;
    public string ClosedBy;
    public string ClosedByType;
    public string ClosedEpoch;
    public string CreatedBy;
    public string CreatedByType;
    public string Status;
    public string DetailedStatus;
    public string DueEpoch;
    public string DueEpochEnd;
    public string InitEpoch;
    public string MainContact;
    public string Reference;
    public string WarningLevel;
    /// <summary>
    /// Keeps its previous value when an update carries no "call_tries" key.
    /// </summary>
    public int TotalCallTries = 0;
    private bool removed = false;
    public bool Removed
    {
      get { return removed; }
    }

    /// <summary>
    /// Raised with null after a changed update and with a "removed" StringEventArgs from Remove, so
    /// listeners can tell the two apart.
    /// </summary>
    public event InvalidateDelegate InvalidateEvent;

    public List<Comment> Comments = new List<Comment>();
    public List<CallbackCaseOwner> Owners = new List<CallbackCaseOwner>();
    public List<Attachment> Attachments = new List<Attachment>();

    public CallbackCase(System.Json.JsonValue json)
    {
      UpdateInfo(json);
    }

    /// <summary>
    /// Owners, attachments and comments are cleared and rebuilt on each changed update, so no
    /// entries from earlier JSON survive. "owners_a" and "comments_a" are read without a key check;
    /// if one is missing, the exception is reported and InvalidateEvent is not raised.
    /// </summary>
    public void UpdateInfo(System.Json.JsonValue json)
    {
      try
      {
        string jsonTemp = ProgramManager.ParseJsonValue(json);

        if (jsonString != null && jsonString == jsonTemp) return; // same content, no need to update

        jsonString = jsonTemp;
        Console.WriteLine("json::: " + json.ToString());

        Id = ProgramManager.ParseJsonValue(json["id"]);
        Announced = ProgramManager.ParseJsonValue(json["announced"]);
        CaseColor = ProgramManager.ParseJsonValue(json["case_color"]);
        CategoryDescription = ProgramManager.ParseJsonValue(json["cl_list_desc"]);
        CategoryId = ProgramManager.ParseJsonValue(json["cl_list_id"]);
        ClosedBy = ProgramManager.ParseJsonValue(json["closed_by"]);

        if (json.ContainsKey("closed_by_type"))
          ClosedByType = ProgramManager.ParseJsonValue(json["closed_by_type"]);
        else
          ClosedByType = null;

        ClosedEpoch = ProgramManager.ParseJsonValue(json["closed_epoch"]);
        CreatedBy = ProgramManager.ParseJsonValue(json["created_by"]);

        if (json.ContainsKey("created_by_type"))
          CreatedByType = ProgramManager.ParseJsonValue(json["created_by_type"]);
        else
          CreatedByType = null;

        Status = ProgramManager.ParseJsonValue(json["status"]);
        DetailedStatus = ProgramManager.ParseJsonValue(json["detailed_status"]);
        DueEpoch = ProgramManager.ParseJsonValue(json["due_epoch"]);
        DueEpochEnd = ProgramManager.ParseJsonValue(json["due_epoch_end"]);
        InitEpoch = ProgramManager.ParseJsonValue(json["init_epoch"]);
        MainContact = ProgramManager.ParseJsonValue(json["main_contact"]);
        Reference = ProgramManager.ParseJsonValue(json["reference"]);
        WarningLevel = ProgramManager.ParseJsonValue(json["warning_level"]);

        if (json.ContainsKey("call_tries"))
        {
          // The "call_tries" value is itself parsed as JSON, then its "total" member is read.
          System.Json.JsonValue callTries = System.Json.JsonValue.Parse(ProgramManager.ParseJsonValue(json["call_tries"]));
          TotalCallTries = ProgramManager.ParseJsonValueToInt(callTries["total"]);
        }

        Owners.Clear();

        foreach(System.Json.JsonValue ownerJson in json["owners_a"])
        {
          Owners.Add(new CallbackCaseOwner(ownerJson));
        }

        Attachments.Clear();
        if (json.ContainsKey("file_attachments_a"))
        {
          foreach (System.Json.JsonObject attJson in (System.Json.JsonArray)json["file_attachments_a"])
          {
            Attachments.Add(new Attachment((System.Json.JsonObject)attJson));
          }
        }

        Comments.Clear();
        foreach (System.Json.JsonValue commentJson in json["comments_a"])
        {
          Comments.Add(new Comment(commentJson));
        }

        if (InvalidateEvent != null)
          InvalidateEvent(null);
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallbackCase UpdateInfo", ex, true);
      }
    }

    /// <summary>
    /// Only sets the flag and notifies listeners; the case stays in whatever collection holds it.
    /// </summary>
    public void Remove()
    {
      removed = true;

      if (InvalidateEvent != null)
        InvalidateEvent(new StringEventArgs("removed"));
    }

    /// <summary>
    /// Text that is not an integer is logged and returned unchanged, so callers always get
    /// something to show.
    /// </summary>
    public string DateAsString(string timestamp)
    {
      int timeStampInt = 0;

      if (! int.TryParse(timestamp, out timeStampInt)) {
        Console.WriteLine("DateAsString Failed to parse timestamp! " + timestamp);
        return timestamp;
      }

      return ProgramManager.DateFormatter.SmartFormat(timeStampInt);
    }

    public bool HasOwner(string ownerId)
    {
      foreach (CallbackCaseOwner owner in Owners)
      {
        if (owner.OwnerId == ownerId)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Maps the case to a status keyword: an "open" case with owners is "you_process" when the
    /// current extension is among them, otherwise "processed"; an open case with no owners is
    /// "waiting"; any other status gives "done".
    /// </summary>
    public string GetDisplayStatus()
    {
      string statusImage;

      if (Status == "open")
      {
        if (Owners.Count > 0)
        {
          if (HasOwner(ProgramManager.Extension))
            statusImage = "you_process";
          else
            statusImage = "processed";
        }
        else
          statusImage = "waiting";
      }
      else
        statusImage = "done";

      return statusImage;
    }

    /// <summary>
    /// Refines "waiting" to "voicemail" when the case has attachments; every other status keyword
    /// passes through.
    /// </summary>
    public string GetDisplayImage()
    {
      string statusImage = GetDisplayStatus();

      if (statusImage == "waiting" && Attachments.Count > 0)
        statusImage = "voicemail";

      return statusImage;
    }

    /// <summary>
    /// Clamps the numeric color to the range -1..4, for example "7" gives 4, "-3" gives -1 and "2"
    /// stays 2. A CaseColor that is not an integer makes int.Parse throw here.
    /// </summary>
    public int GetSafeCaseColor()
    {
      int colorId = int.Parse(CaseColor);
      string stringColorId = "-1";

      if (colorId > 4)
        stringColorId = "4";
      else if (colorId < -1)
        stringColorId = "-1";
      else
        stringColorId = CaseColor;

      return int.Parse(stringColorId);
    }

    /// <summary>
    /// Builds the localized action labels the current user may apply. An unknown category returns
    /// an empty list, and a non-member gets only the "add … as your category" label. An open,
    /// unowned case offers handle, call, optional voicemail and SMS, and close for admins. A case
    /// owned by the user offers call, optional voicemail and SMS, resign and close. A case owned
    /// only by others offers close to admins. Closed cases offer reopen to whoever closed them and
    /// delete to admins.
    /// </summary>
    public List<string> GetCaseActions()
    {
      bool isAdmin = ProgramManager.UserRights.GetRight(UserRights.Right.callback_case_admin);
      List<string> actions = new List<string>();
      CallbackCategory category = null;

      if (! ProgramManager.CallbackHandler.CategoryMap.TryGetValue(CategoryId, out category))
      {
        Console.WriteLine("GetCaseActions couldn't find category with id: " + CategoryId+" for case with id: "+Id);
        return actions;
      }
      if (!category.UserIsMember(ProgramManager.Extension))
      {
        // The category description is placed between the two localized fragments; only a space
        // separates it from the second one.
        string msg = ProgramManager.MainHandler.GetStringByKeyName("add")+ CategoryDescription + 
          " " + ProgramManager.MainHandler.GetStringByKeyName("as_your_category");
        actions.Add(msg);
        return actions;
      }

      if (Status == "open")
      {
        if (Owners.Count == 0)
        {
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("handle"));
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("call_case"));

          if (Attachments.Count > 0)
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("voicemail_listen"));

          // SMS is offered only when the PBX passes the version check for {3, 4, 3} and the user
          // holds the sms right.
          if (ProgramManager.WebSession.HasPbxVersion(new int[] { 3, 4, 3 })
            && ProgramManager.UserRights.GetRight(UserRights.Right.sms))
          {
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("sms_case"));
          }

          if (isAdmin)
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("close"));
        }
        else if (HasOwner(ProgramManager.Extension))
        {
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("call_case"));

          if (Attachments.Count > 0)
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("voicemail_listen"));

          if (ProgramManager.WebSession.HasPbxVersion(new int[] { 3, 4, 3 })
            && ProgramManager.UserRights.GetRight(UserRights.Right.sms))
          {
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("sms_case"));
          }

          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("resign"));
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("close"));
        }
        else
        {
          if (isAdmin)
            actions.Add(ProgramManager.MainHandler.GetStringByKeyName("close"));
        }

        // Delete on an open case is allowed to admins and to the extension that created it,
        // whatever the ownership branch above chose.
        if (isAdmin || ProgramManager.Extension == CreatedBy)
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("delete"));
      }
      else
      {
        if (ClosedBy == ProgramManager.Extension)
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("reopen"));

        if (isAdmin)
          actions.Add(ProgramManager.MainHandler.GetStringByKeyName("delete"));
      }
      return actions;
    }

    /// <summary>
    /// Prefers the first owner's name and falls back to its id when the name is empty; a case
    /// without owners gives an empty string.
    /// </summary>
    public string GetFirstOwner()
    {
      if (Owners.Count > 0)
      {
        if (Owners[0].OwnerName != "")
          return Owners[0].OwnerName;
        else
          return Owners[0].OwnerId;
      }
      else
        return "";
    }

    /// <summary>
    /// "caller_request" and "queue_missed_call" get their own labels; any other creator type,
    /// including null, uses the generic "created_by" label.
    /// </summary>
    public string CreatedByLabel()
    {
      if (CreatedByType == "caller_request")
      {
        return ProgramManager.MainHandler.GetStringByKeyName("call_from");
      }
      else if (CreatedByType == "queue_missed_call")
      {
        return ProgramManager.MainHandler.GetStringByKeyName("missed_call_in_queue");
      }
      return ProgramManager.MainHandler.GetStringByKeyName("created_by");
    }

    /// <summary>
    /// For an "extension" creator, a contact name is preferred over a phone contact's display name.
    /// For "queue" or "queue_missed_call", the queue name is used. When no lookup matches, the raw
    /// CreatedBy value is returned.
    /// </summary>
    public string CreatedByFormatted()
    {
      if (CreatedByType == "extension")
      {
        Contact contact;
        PhoneContact phoneContact;
        ProgramManager.ContactHandler.GetContactByNumber(CreatedBy, out contact, out phoneContact);
        if (contact != null)
          return contact.Name;

        if (phoneContact != null)
          return phoneContact.DisplayName;
      }
      else if (CreatedByType == "queue" || CreatedByType == "queue_missed_call")
      {
        Queue queue = ProgramManager.QueueHandler.GetQueue(CreatedBy);
        if (queue != null)
          return queue.Name;
      }

      return CreatedBy;
    }

    /// <summary>
    /// Only "extension" closers are resolved through the contact lookup; every other type returns
    /// the raw ClosedBy value.
    /// </summary>
    public string ClosedByFormatted()
    {
      if (ClosedByType == "extension")
      {
        Contact contact;
        PhoneContact phoneContact;
        ProgramManager.ContactHandler.GetContactByNumber(ClosedBy, out contact, out phoneContact);
        if (contact != null)
          return contact.Name;

        if (phoneContact != null)
          return phoneContact.DisplayName;
      }
      return ClosedBy;
    }
  }

  /// <summary>
  /// All four keys are read unconditionally from each entry of a case's "owners_a" array.
  /// </summary>
  public class CallbackCaseOwner
  {
    public string Id;
    public string OwnerName;
    public string OwnerId;
    public string CaseId;

    public CallbackCaseOwner (System.Json.JsonValue json)
    {
      Id = ProgramManager.ParseJsonValue(json["id"]);
      OwnerId = ProgramManager.ParseJsonValue(json["owner_id"]);
      OwnerName = ProgramManager.ParseJsonValue(json["name"]);
      CaseId = ProgramManager.ParseJsonValue(json["case_id"]);
    }
  }

  /// <summary>
  /// UpdateInfo uses the same unchanged-content check and invalidation as the case model.
  /// </summary>
  public class CallbackCategory
  {
    private string jsonString;
    public string Id = "";
    public string Description = "";
    public string PbxIndex = "";
    public string PbxName = "";
    /// <summary>
    /// Updated only when "open_cases" is present, otherwise the last value is kept.
    /// </summary>
    public int OpenCases = 0;

    public List<CallbackMember> Members = new List<CallbackMember>();

    public event InvalidateDelegate InvalidateEvent;

    public CallbackCategory(System.Json.JsonValue json)
    {
      UpdateInfo(json);
    }

    public void UpdateInfo(System.Json.JsonValue json)
    {
      try
      {
        string jsonTemp = ProgramManager.ParseJsonValue(json);

        if (jsonString != null && jsonString == jsonTemp) return; // same content, no need to update

        jsonString = jsonTemp;

        Id = ProgramManager.ParseJsonValue(json["id"]);
        Description = ProgramManager.ParseJsonValue(json["description"]);
        PbxIndex = ProgramManager.ParseJsonValue(json["pbx_index"]);
        PbxName = ProgramManager.ParseJsonValue(json["pbx_name"]);

        if (json.ContainsKey("open_cases"))
        {
          OpenCases = ProgramManager.ParseJsonValueToInt(json["open_cases"]);
        }

        Members.Clear();
        foreach (System.Json.JsonValue memberJson in json["members"])
        {
          Members.Add(new CallbackMember(memberJson));
        }

        if (InvalidateEvent != null)
          InvalidateEvent(null);
      }
      catch (Exception ex)
      {
        ProgramManager.ReportException("CallbackCategory UpdateInfo", ex, true);
      }
    }

    /// <summary>
    /// Compares member ids with the given id; GetCaseActions passes the current extension here.
    /// </summary>
    public bool UserIsMember(string id)
    {
      foreach (CallbackMember member in Members)
      {
        if (member.Id == id)
          return true;
      }

      return false;
    }
  }
}
