/*
 * Models a call queue and its members, built from a bare id, a JSON object or an XML element, and
 * kept current by passing later JSON snapshots to UpdateInfo. Member counts and the local user's
 * status come from scanning Members for paused flags or for an ID of the form "extension_" plus an
 * extension. SetStatus edits Members locally under the queue handler's WritingToQueues lock. Both
 * SetStatus and a changed UpdateInfo then ask the queues page to repopulate its popup and raise
 * InvalidateEvent. Login, Logout, Pause and Resume start asynchronous web service calls whose
 * completions go to the queue handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Threading;
using GarneMex.Calls;

namespace GarneMex.Queues
{
    /// <summary>
    /// One queue member: ID holds identifiers such as "extension_201", and Paused tells whether
    /// that member is paused in the queue.
    /// </summary>
    public class QueueMember
    {
        public string ID = "";
        public bool Paused;

        public QueueMember(string id, bool paused)
        {
            ID = id;
            Paused = paused;
        }

        public QueueMember(JsonValue json)
        {
            // Delegates to UpdateInfo so JSON construction and later refreshes read the same "id"
            // and "paused" keys.
            UpdateInfo(json);
        }

        public QueueMember(XMLElement element)
        {
            this.ID = element.Attribute("id").Value();
            this.Paused = element.Attribute("paused").ValueAsBool();
        }

        public void UpdateInfo(JsonValue json)
        {
            ID = ProgramManager.ParseJsonValue(json["id"]);
            Paused = ProgramManager.ParseJsonValueToBool(json["paused"]);
        }
    }

    public class Queue
    {
        public event InvalidateDelegate InvalidateEvent;
        public string ID = "";
        public string Name = "";
        public string Extension = "";
        public List<QueueMember> Members = new List<QueueMember>();
        public List<WebCall> CallList = new List<WebCall>();
        /// <summary>
        /// Stays false for the id-only constructor and is set true by the JSON and XML
        /// constructors, which load name, extension and members.
        /// </summary>
        public bool Init = false;
        /// <summary>
        /// Only filled from the JSON "callsInQueue" key; the XML constructor leaves it at zero.
        /// </summary>
        public int CallsInQueue;

        /// <summary>
        /// Serialized form of the last snapshot UpdateInfo applied; null until the first call, so
        /// the first snapshot is always applied.
        /// </summary>
        private string jsonString = null;

        public Queue(string id)
        {
            this.ID = id;
        }

        public Queue(JsonValue json)
        {
            UpdateInfo(json);
            Init = true;
        }

        public Queue(XMLElement element)
        {
            Init = true;
            this.ID = element.Attribute("id").Value();
            this.Extension = element.Attribute("extension").Value();
            this.Name = element.Attribute("name").Value();
            Members.Clear();
            // The XML must contain a Members element; each Member child becomes a QueueMember read
            // from its id and paused attributes.
            foreach (XMLElement member in element.Element("Members").Elements("Member"))
            {
                Members.Add(new QueueMember(member));
            }
        }

        public void UpdateInfo(JsonValue json)
        {
            try
            {
                // The whole snapshot is serialized so it can be compared as one string; an
                // identical snapshot returns before Members is touched, so no popup refresh or
                // InvalidateEvent follows.
                string parsedJson = ProgramManager.ParseJsonValue(json);
                // Avoid recreating members lists if the actual call says there are no changes
                if (jsonString != null && jsonString == parsedJson)
                {
                    return;
                }
                // Stored before the fields are read, so from here on a repeat of this same
                // snapshot takes the early return.
                jsonString = parsedJson;

                ID = ProgramManager.ParseJsonValue(json["id"]);
                Name = ProgramManager.ParseJsonValue(json["name"]);
                Extension = ProgramManager.ParseJsonValue(json["extension"]);

                CallsInQueue = ProgramManager.ParseJsonValueToInt(json["callsInQueue"]);
                // Members is rebuilt wholesale, so existing QueueMember objects are replaced
                // rather than updated in place.
                Members.Clear();
                foreach (JsonValue member in (IEnumerable)json["members"])
                {
                    Members.Add(new QueueMember(member));
                }

                ProgramManager.PageQueues.RepopulateQueuePopupIfNeeded(this);

                if (InvalidateEvent != null)
                {
                    InvalidateEvent(null);
                }
            } catch (Exception ex)
            {
                // Any failure is reported through ProgramManager and swallowed, so callers of
                // UpdateInfo never see an exception.
                ProgramManager.ReportException("Queue UpdateInfo", ex, true);
            }
        }

        public int GetNumberOfPausedMembers()
        {
            int n = 0;
            // ToList iterates a copy, so another thread changing Members does not break the
            // enumeration; null entries are skipped, and this count plus the active count equals
            // the number of non-null members.
            foreach (QueueMember member in Members.ToList())
            {
                if (member != null && member.Paused)
                {
                    n++;
                }
            }
            return n;
        }

        public int GetNumberOfActiveMembers()
        {
            int n = 0;
            foreach (QueueMember member in Members.ToList())
            {
                if (member != null && !member.Paused)
                {
                    n++;
                }
            }
            return n;
        }

        // Extension optional: pass along to this extension, if provided
        public QueueStatus GetQueueStatus(string extension = null)
        {
            // Starts as Offline and only changes when a member's ID matches; with ext "201" it
            // looks for "extension_201" and returns Paused or Online from that member's flag,
            // stopping at the first match.
            QueueStatus status = QueueStatus.Offline;
            string ext = (extension != null) ? extension : ProgramManager.Extension;
            foreach (QueueMember member in Members.ToList())
            {
                if (member != null && member.ID == "extension_" + ext)
                {
                    status = (member.Paused) ? QueueStatus.Paused : QueueStatus.Online;
                    break;
                }
            }
            return status;
        }

        // Extension optional: pass along to this extension, if provided
        public void SetStatus(QueueStatus newStatus, bool paused, string extension = null)
        {
            QueueMember member = null;
            string ext = (extension != null) ? extension : ProgramManager.Extension;
            // The matching member is found before the lock is taken; the edits below then act on
            // that reference.
            foreach (QueueMember mem in Members.ToList())
            {
                if (mem.ID == "extension_" + ext)
                {
                    member = mem;
                    break;
                }
            }

            // Holding WritingToQueues serializes these Members edits with other code that locks
            // the same object; the finally releases it even if an edit throws.
            Monitor.Enter(ProgramManager.QueueHandler.WritingToQueues);
            try {             
            if (newStatus == QueueStatus.Offline)
            {
                if (member != null)
                {
                    Members.Remove(member);
                }
            }
                else if (newStatus == QueueStatus.Online)
            {
                // Online adds a new unpaused member only when none exists and paused is false, and
                // clears the pause only on an existing member when paused is true; other
                // combinations leave Members unchanged.
                if (member == null && paused == false)
                {
                        string ID = "";
                        if (extension != null)
                        {
                            ID = "extension_" + extension;
                        } else
                        {
                            // Without an explicit extension the new member's ID comes from the
                            // user's own contact, not from ProgramManager.Extension.
                            ID = ProgramManager.ContactHandler.MyContact.ID;
                        }
                        Members.Add(new QueueMember(ID, false));
                }
                    else if (member != null && paused == true)
                    {
                        member.Paused = false;
                }
            }
            else if (newStatus == QueueStatus.Paused)
            {
                // Paused only marks an existing member; when none exists, nothing is added.
                if (member != null)
                {
                    member.Paused = true;
                }
            }
            } finally { Monitor.Exit(ProgramManager.QueueHandler.WritingToQueues); }

            // The popup refresh and InvalidateEvent happen after the lock is released.
            ProgramManager.PageQueues.RepopulateQueuePopupIfNeeded(this);

            if (InvalidateEvent != null)
            {
                InvalidateEvent(null);
            }
        }

        public void Login()
        {
            // Uses the queue ID with the program's own extension; Members is not changed here,
            // only by the completion handling or later snapshots.
            ProgramManager.WebService.Beginlogin_to_queue(ID, ProgramManager.Extension, ProgramManager.QueueHandler.login_to_queueCompleted, null);
        }

        public void Logout()
        {
            ProgramManager.WebService.Beginlogout_from_queue(ID, ProgramManager.Extension, ProgramManager.QueueHandler.logout_from_queueCompleted, null);

            // Logout also sends an unsubscription for calllog_update events keyed on the queue's
            // Extension.
            SubscriptionFactory sf = new SubscriptionFactory();
            sf.CreateSubscription(SubscriptionFactory.EventTypes.calllog_update, Extension);
            sf.SendUnSubscriptions();
        }

        public void Pause()
        {
            // Pause and Resume both pass false as the third argument and route their results to
            // the queue handler's matching completion methods.
            ProgramManager.WebService.Beginpause_in_queue(ID, ProgramManager.Extension, false, ProgramManager.QueueHandler.pause_in_queueCompleted, null);
        }

        public void Resume()
        {
            ProgramManager.WebService.Beginunpause_in_queue(ID, ProgramManager.Extension, false, ProgramManager.QueueHandler.unpause_in_queueCompleted, null);
        }
    }
}
