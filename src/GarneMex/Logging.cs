/*
 * Reports messages and exceptions to Sentry in the background. Init must run first: it builds the
 * per-level ignore lists that Send reads, and it stores the DSN and the app, OS and device details
 * that each event carries. Send drops a message that contains any ignored string for its level.
 * Otherwise it queues pool work that opens a new client from the stored DSN, builds the event and
 * captures it. The user attached to events is fixed on first use, from UserId unless SetUser ran
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Data.Sqlite;
using Sentry;
using Sentry.Protocol;

namespace GarneMex
{
  internal class Logging
  {
    private static string SentryProject;
    private static Sentry.Protocol.User SentryUser;

    static string AppName;
    static string AppVersion;
    static string OSName;
    static string OSVersion;
    static string DeviceModel;

    public static string UserId;
    public static string ServerName;

    // Key = SentryLevel the filter applies to
    // Value = strings in the message to filter out, those messages wont be reported to sentry
    public static Dictionary<SentryLevel, List<string>> IgnoreString;


    public static void Init(string sentryProject, string appName, string appVersion, string osVersion, string osName, string deviceModel)
    {
      // Each SentryLevel that Send can receive needs a key here, because CheckStringsToIgnore
      // reads the dictionary through its indexer and a missing level would throw.
      IgnoreString = new Dictionary<SentryLevel, List<string>>() {
        { SentryLevel.Debug, new List<string>() },
        { SentryLevel.Error, new List<string>() },
        { SentryLevel.Fatal, new List<string>() },
        { SentryLevel.Info, new List<string>() },
        { SentryLevel.Warning, new List<string>() }
      };

      Logging.SentryProject = sentryProject;
      SentrySdk.Init(sentryProject);
      Logging.AppName = appName;
      Logging.AppVersion = appVersion;
      Logging.OSName = osName;
      Logging.OSVersion = osVersion;
      Logging.DeviceModel = deviceModel;
    }

    public static void SetUser(string user)
    {
      SentryUser = new Sentry.Protocol.User()
      {
        Username = user,
      };
    }

    private static SentryEvent CreateEvent(string message, SentryLevel level, string data)
    {
      try
      {
        // The user is built lazily on the first event. If UserId is still null then, the username
        // stays null, and later changes to UserId are ignored because SentryUser is no longer
        // null.
        if(SentryUser == null)
        {
          SetUser(UserId);
        }

        SentryEvent evt = new SentryEvent()
        {
          Message = message,
          Level = level,
        };
        if (SentryUser != null) evt.User = SentryUser;
        if (Logging.ServerName != null) evt.ServerName = Logging.ServerName;
        evt.Contexts.OperatingSystem.Name = Logging.OSName;
        evt.Contexts.OperatingSystem.Version = Logging.OSVersion;
        
        evt.Contexts.App.BuildType = "RELEASE";
        evt.Contexts.App.Build = Logging.AppVersion;
        evt.Contexts.App.Name = Logging.AppName;
        evt.Contexts.Device.Model = Logging.DeviceModel;

        evt.SetTag("app_version", Logging.AppVersion);

        if (data != null) evt.SetExtra("data", data.Trim());

        return evt;
      }
      catch (Exception ex)
      {
        Console.WriteLine("SentryEvent CreateEvent " + ex.Message);
      }
      return null;
    }

    private static Sentry.SentryClient CreateClient()
    {
      SentryOptions pp = new Sentry.SentryOptions();
      pp.Dsn = new Dsn(SentryProject);
      var client = new SentryClient(pp);
      return client;
    }

    public static void Send(SentryLevel level, Exception ex, string data)
    {
      Send(level, FormatException(ex), data);
    }

    public static void Send(SentryLevel level, string message, string data)
    {
      // Filter out any unwanted messages
      if (!CheckStringsToIgnore(level, message)) return;

      // Each send runs on a pool thread with its own client, which is disposed after the capture,
      // so the caller does not wait for delivery.
      ThreadPool.QueueUserWorkItem(o =>
      {
        using (var sc = CreateClient())
        {
          var sevt = CreateEvent(message, level, data);
          sc.CaptureEvent(sevt);
        }
        return;
      });
    }

    private static bool CheckStringsToIgnore(SentryLevel level, string message) {
      // Matching is a case-sensitive substring test. An empty string in a level's list matches
      // every message at that level.
      foreach(string str in IgnoreString[level]) {
        // Check if the message contains an ignored string
        if (message.Contains(str)) return false;
      }
      return true;
    }

    public static string FormatException(Exception ex)
    {
      // Example: a message "boom" becomes "boom", a newline, "[STACKTRACE]" and then the trace
      // text.
      return ex.Message + "\n" + "[STACKTRACE]" + ex.StackTrace;
    }

  }
}
