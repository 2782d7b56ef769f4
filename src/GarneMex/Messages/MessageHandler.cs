/*
 * Keeps an in-memory set of conversations in step with a web service and a local SQLite cache, and
 * feeds the messages page with what it finds. Conversation lists come from DownloadConversations,
 * which builds a JSON filter, calls get_conversations synchronously and passes the reply to
 * AlterConversations. AlterConversations merges the reply into Conversations and ConversationMap,
 * upserts rows into the conversations and messages tables, stores a new epoch and can drop
 * conversations absent from the reply. Message batches arrive through asynchronous completion
 * callbacks that hand the reply to AlterMessages. Most mutating paths take the
 * WritingConversations lock, and each database step opens its own connection. Message rows with
 * conversation_loaded = 1 hold the preview last message taken from a conversation list, while rows
 * with 0 hold loaded history.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Json;
using Newtonsoft.Json;
using Mono.Data.Sqlite;
using GarneMex.Contacts;

namespace GarneMex.Messages
{
    /// <summary>
    /// Base class for the message store; a subclass supplies InitAbstract, which Init runs.
    /// </summary>
    public abstract class MessageHandler
    {
        /// <summary>
        /// Ordered list of conversations, kept in step with ConversationMap by AddConversation and
        /// RemoveConversation; callers that iterate it while removing take a snapshot first (see
        /// AlterConversations).
        /// </summary>
        public List<Conversation> Conversations = new List<Conversation>();
        /// <summary>
        /// Keyed by Conversation.UniqueId; AlterConversations looks entries up with the string from
        /// getUniqueId, so both must produce the same key for an existing conversation to be
        /// updated instead of added.
        /// </summary>
        public Dictionary<string, Conversation> ConversationMap = new Dictionary<string, Conversation>();
        /// <summary>
        /// Shared lock for every write to the conversation state and cache; completion callbacks
        /// run their follow-up actions while holding it.
        /// </summary>
        public readonly object WritingConversations = new object();

        /// <summary>
        /// Default batch size; get_messagesCompleted reads the limit carried in its
        /// MessagesCompletedArgs state instead of this field.
        /// </summary>
        public int MessageReqLimit = 15;

        public abstract void InitAbstract();

        public void Init()
        {
            InitAbstract();
        }

        /// <summary>
        /// Completion callback for DownloadMessages. It passes -1 so AlterMessages never clears the
        /// cache, and isMessageUpdate true so only messages already stored as history rows are
        /// rewritten; a reply about a message with no history row is dropped.
        /// </summary>
        public void get_messageCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("get_messagesCompleted");
                string res = ProgramManager.WebService.Endget_messages(ar);
                if (res != null)
                {
                    lock (WritingConversations)
                    {
                        // AlterMessages takes the same lock again; Monitor locks are re-entrant on
                        // one thread, so nesting them does not block.
                        AlterMessages(res, -1, true);
                    }
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("get_messagesCompleted", e, true);
            }
            finally
            {
                // Runs on success, on failure and when the reply is null, so the loading bar is
                // always hidden once the call completes.
                ProgramManager.MainHandler.HideLoadingBar(true, false);
            }
        }

        /// <summary>
        /// Completion callback for a batched message request. The async state must be exactly a
        /// MessagesCompletedArgs (GetType equality, so a subclass would not match); any other state
        /// means the reply is fetched but nothing is written and no action runs.
        /// </summary>
        public void get_messagesCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("get_messagesCompleted");
                string res = ProgramManager.WebService.Endget_messages(ar);
                if (res != null)
                {
                    lock (WritingConversations)
                    {
                        if ((ar.AsyncState != null) && (typeof(MessagesCompletedArgs) == ar.AsyncState.GetType()))
                        {

                            MessagesCompletedArgs currArgs = (MessagesCompletedArgs)ar.AsyncState;

                            // The carried limit lets AlterMessages tell a full batch from a
                            // partial one; a full batch can reset the cached history first.
                            AlterMessages(res, currArgs.MessageReqLimit, false);

                            if (currArgs.FPointer != null)
                            {
                                // The follow-up action runs inside the lock and inside the try, so
                                // an exception it throws is reported under this method's name.
                                currArgs.FPointer();
                            }
                                                
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("get_messagesCompleted", e, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true, false);
            }
        }

        /// <summary>
        /// Completion callback for sending a chat message. If Endsend_chat throws, the catch
        /// reports it and the follow-up action is skipped; the action runs only when the async
        /// state is exactly an Action.
        /// </summary>
        public void send_chatCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("send_chatCompleted");
                ProgramManager.WebService.Endsend_chat(ar);

                lock (WritingConversations)
                {

                    if ((ar.AsyncState != null) && (typeof(Action) == ar.AsyncState.GetType()))
                    {

                        Action currAction = (Action)ar.AsyncState;

                    
                        currAction();
                        
                    }
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("send_chatCompleted", e, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true, false);
            }
        }

		/// <summary>
		/// Same flow as send_chatCompleted but for SMS: the follow-up Action stored as async state
		/// runs only after Endsend_sms returns without throwing.
		/// </summary>
		public void send_smsCompleted(IAsyncResult ar)
		{
			try
			{
				Console.WriteLine("send_smsCompleted");
				ProgramManager.WebService.Endsend_sms(ar);

				lock (WritingConversations)
				{

					if ((ar.AsyncState != null) && (typeof(Action) == ar.AsyncState.GetType()))
					{

						Action currAction = (Action)ar.AsyncState;

						currAction();

					}
				}
			}
			catch (Exception e)
			{
				ProgramManager.ReportException("send_smsCompleted", e, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar(true, false);
			}
		}

        /// <summary>
        /// Rebuilds the in-memory list from the cache, newest last_entry_epoch first and ties
        /// broken by higher id, matching the order SortConversations gives. A row that fails to
        /// parse is reported and skipped, and the rest still load.
        /// </summary>
        public void LoadConversationsFromDB()
        {

            Console.WriteLine("LoadConversationsFromDB");

            // Returns early only when both chat and SMS rights are missing; with either right, all
            // cached conversations load whatever their type.
            if (!ProgramManager.UserRights.GetRight(UserRights.Right.chat) && !ProgramManager.UserRights.GetRight(UserRights.Right.sms))
            {
                Console.WriteLine("No chat rights");
                return; //no rights for this function
            }


            // Each call opens its own connection and closes and disposes it in finally, even when
            // reading fails.
            SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
    
            lock (WritingConversations)
            {
      
                try
                {
                            
                    m_dbConnection.OpenAsync();

                    using (SqliteCommand command = m_dbConnection.CreateCommand())
                    {


                        command.CommandText = "SELECT * FROM conversations ORDER BY last_entry_epoch DESC, id DESC";

                        SqliteDataReader r = command.ExecuteReader();



                        while (r.Read())
                        {

                            try
                            {
                              
                                Conversation currConv = new Conversation();
                                currConv.SessionId = Int32.Parse(r["id"].ToString());
                                currConv.OtherPart = r["otherpart"].ToString();
                              
                                // True only when the column value comes back boxed as an int equal
                                // to 1; a null or a value of any other boxed type yields false.
                                currConv.IsSms = r["is_sms"] as int? == 1;
                                currConv.Name = r["name"].ToString();
                                currConv.Created = Int32.Parse(r["created"].ToString());
                                currConv.LastMessageEpoch = Int32.Parse(r["last_entry_epoch"].ToString());


                                // Loads just the newest cached message as the preview before the
                                // conversation is handed to the page, so the page sees it with
                                // that preview.
                                GetConversationLastMessages(currConv, 1);

                                // ConversationMap.Add throws on a UniqueId already present; the
                                // per-row catch reports that and the loop moves to the next row.
                                AddConversation(currConv);


                            }
                            catch (Exception e)
                            {
                                ProgramManager.ReportException("LoadConversationsFromDB Reader", e, true);
                            }

                        }
                
                    }


                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("LoadConversationsFromDB", e, true);
                }
                finally
                {
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                }

            }


        }


        /// <summary>
        /// Handles a push event. Empty data triggers a full reload; otherwise the data is read as a
        /// type and a party separated by a colon, and only that party's conversation is requested.
        /// Nothing happens when the user has neither right.
        /// </summary>
        public void ConversationUpdate(string eventData)
        {

            Console.WriteLine("ConversationUpdate " + eventData);

            bool smsRight = ProgramManager.UserRights.GetRight(UserRights.Right.sms);
            bool chatRight = ProgramManager.UserRights.GetRight(UserRights.Right.chat);

            if (smsRight || chatRight)
            {

                if (eventData == "")
                {
                    /*
				     * Cleanup only needs to happen when rights change
				     * and there is no event data in the push
				     */

                    bool cleanup = (smsRight != chatRight);
                    // Positionally, false goes to the cleanup parameter and the local cleanup
                    // value goes to includeFilter. Example: SMS right only gives includeFilter
                    // true with isSms true, so the request is filtered to type SMS; with both
                    // rights includeFilter is false and isSms is true, so no type filter is sent.
                    DownloadConversations(false, cleanup, "", smsRight, false);

                }
                else
                {

                    // "SMS:alice" gives ["SMS", "alice"]; a party that itself holds a colon is cut
                    // at it, and data without any colon is ignored. Any first part other than
                    // "SMS" is treated as chat.
                    string[] messageType = eventData.Split(':');
                    if (messageType.Length > 1)
                    {
                        bool isSms = messageType[0] == "SMS";
                        if ((isSms && smsRight) || (!isSms && chatRight))
                        {
                            string party = messageType[1];
                            // Asks only for this party's conversation of this type, with cleanup
                            // false so other conversations stay in memory.
                            DownloadConversations(false, true, party, isSms, false);
                        }
                    }

                }
            }

        }

        /// <summary>
        /// Returns false only when an exception escapes; missing rights count as success. The web
        /// call is synchronous, so this blocks the caller until the reply arrives. When optimized
        /// is set, the stored epoch is sent so the service can limit its reply.
        /// </summary>
        public bool DownloadConversations(bool cleanup, bool includeFilter, string otherPart, bool isSms, bool optimized)
        {

            bool downloadedConvSucceeded = false;

            try
            {

                Console.WriteLine("DownloadConversations");

                if (!isSms && !ProgramManager.UserRights.GetRight(UserRights.Right.chat))
                {
                    Console.WriteLine("No chat rights");
                    return true; //no rights for this function, no error
                }

                if (isSms && !ProgramManager.UserRights.GetRight(UserRights.Right.sms))
                {
                    Console.WriteLine("No SMS rights");
                    return true; //no rights for this function
                }


                //generate optimized filter
                string convFilterOpt = "";
                // Reads the epoch stored by AlterConversations; if no row exists, last_epoch stays
                // empty and is still sent.
                if (optimized)
                {

                    string last_epoch = "";

                    SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
    
                    try
                    {
           
                        m_dbConnection.OpenAsync();

                        using (SqliteCommand command = m_dbConnection.CreateCommand())
                        {


                            command.CommandText = "SELECT the_key, the_value from persistent_data WHERE the_key = 'conversations_last_epoch'";
                            SqliteDataReader r = command.ExecuteReader();

                            if (r.Read())
                            {
                                last_epoch = r["the_value"].ToString();
                            }

                        }

                    }
                    finally
                    {
                        m_dbConnection.Close();
                        m_dbConnection.Dispose();
                    }

                    // Example: a stored value of 12345 gives
                    // "optimized":"yes","last_epoch":"12345"; with nothing stored the value is an
                    // empty string.
                    convFilterOpt = "\"optimized\":\"yes\",\"last_epoch\":\"" + last_epoch + "\"";

                    // Without a stored epoch while conversations are already in memory, the reply
                    // is treated as a full list, so conversations missing from it are removed.
                    if (last_epoch == "" && Conversations.Count != 0)
                    {
                        /*
						 * If it was never store that there are no messages,
						 * then cleanup is allowed to happen. This cleanup must
						 * only happen then. An empty array is not the right
						 * sign for this.
						 */
                        cleanup = true;
                    }

                }

                string convFilter = "";
                if (includeFilter)
                {
                    string partFilter = "";
                    if (!String.IsNullOrEmpty(otherPart))
                    {
                        // Example: otherPart alice gives ,"otherpart":["alice"], which is appended
                        // after the type field.
                        partFilter = ",\"otherpart\":[\"" + otherPart + "\"]";
                    }

                    // Type is SMS or CHAT from isSms; the otherpart part is added only for a
                    // non-empty party.
                    convFilter = "\"type\":\"" + ((isSms == true) ? "SMS" : "CHAT") + "\"" + partFilter;
                }


                // Merges the two parts into one JSON object. Example: an SMS filter for alice plus
                // epoch 9 gives
                // {"type":"SMS","otherpart":["alice"],"optimized":"yes","last_epoch":"9"}; with
                // neither part the filter stays an empty string.
                if ((convFilterOpt != "") && (convFilter != ""))
                {
                    convFilter = "{" + convFilter + "," + convFilterOpt + "}";
                } else
            		if (convFilterOpt != "")
                    {
                        convFilter = "{" + convFilterOpt + "}";
                    }
                else
	            	if (convFilter != "")
    	            {
    	                convFilter = "{" + convFilter + "}";
	                }

				Console.WriteLine("CONV FILTER " + convFilter);

                string conversationsString = ProgramManager.WebService.get_conversations(convFilter);

                Console.WriteLine(conversationsString);

                // AlterConversations catches its own exceptions, so a reply that fails to parse is
                // reported there and this method still returns true.
                AlterConversations(conversationsString, cleanup);

                downloadedConvSucceeded = true;

            }
            catch (System.Net.WebException e)
            {
                downloadedConvSucceeded = false;
                ProgramManager.ReportException("DownloadConversations", e, true);
            }
            catch (Exception e)
            {
                downloadedConvSucceeded = false;
                ProgramManager.ReportException("DownloadConversations", e, true);
            }

            return downloadedConvSucceeded;
        }

        /// <summary>
        /// Merges a conversation-list reply into memory, the cache and the page. The reply must be
        /// a JSON object whose "conversations" field becomes an array after ParseJsonValue;
        /// "new_epoch" is optional. With cleanup set, conversations missing from the reply are
        /// removed everywhere.
        /// </summary>
        public void AlterConversations(string res, bool cleanup)
        {
    
            lock (WritingConversations)
            {

                try
                {

                    Console.WriteLine("AlterConversations");

                    string preInsertQuery = "INSERT OR REPLACE INTO conversations (id, otherpart, is_sms, name, created, last_entry_epoch) ";



                    //write new conversations to memory
                    JsonValue json = JsonValue.Parse(res);


					// The field is turned into text by ParseJsonValue and parsed again, so it must
					// produce JSON text that enumerates as conversation objects.
					JsonValue convsJson = JsonValue.Parse(ProgramManager.ParseJsonValue(json["conversations"]));
                

				    // Stays null when the reply has no new_epoch, in which case the stored epoch
				    // is left as it is.
				    string conv_new_epoch = null;

				    if (json.ContainsKey("new_epoch"))
				    {
				        conv_new_epoch = ProgramManager.ParseJsonValue(json["new_epoch"]);
				        Console.WriteLine("CONV NEW_EPOCH " + conv_new_epoch);
				    }

				    // Keys seen in this reply; the cleanup step removes every in-memory
				    // conversation whose key is not in it.
				    List<string> downloadedIds = new List<string>();

                    SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
    
                    try
                    {
    
                        m_dbConnection.OpenAsync();


		                foreach (JsonValue currJson in convsJson) 
						{

		                    string currUniqueId = getUniqueId(currJson);
		                    downloadedIds.Add(currUniqueId);

		                    Conversation currConv;
                            // A new key creates and registers a conversation; a known key updates
                            // the existing object in place, so references held elsewhere stay
                            // valid.
                            if (!ConversationMap.TryGetValue(currUniqueId, out currConv))
                            {
                                currConv = new Conversation(currJson);

                                AddConversation(currConv);

                            }
    					    else
	                        {
		                        currConv.UpdateInfo(currJson);
		                    }

                            //write to database
                            using (SqliteCommand command = m_dbConnection.CreateCommand())
                            {

                                command.Connection = m_dbConnection;
                                // INSERT OR REPLACE keyed on the table's constraints rewrites the
                                // conversation row with its current values.
                                command.CommandText = preInsertQuery + formatIgnoreQuery(currConv);
                                command.ExecuteNonQuery();
                            }


                            // A preview row is written only when the conversation carries at least
                            // one last message; index 0 is taken as the preview.
                            if (currConv.LastMessages.Count > 0)
			                {
			                    //reset DB entry
                                using (SqliteCommand command = m_dbConnection.CreateCommand())
                                {
                                    command.Connection = m_dbConnection;

                                    // Drops this session's earlier preview rows, so only the one
                                    // written below stays flagged conversation_loaded = 1; history
                                    // rows are kept.
                                    command.CommandText = "DELETE FROM messages WHERE session_id = '" 
                                            + currConv.SessionId.ToString() + "' AND conversation_loaded = 1";

                                    command.ExecuteNonQuery();
                                }
			                

			                    // True when the preview message already exists as a history row;
			                    // it is then written with conversation_loaded 0 so it stays part
			                    // of the history.
			                    bool toIgnoreExists = false;
                                using (SqliteCommand command = m_dbConnection.CreateCommand())
                                {

                                    command.CommandText = "SELECT id FROM messages WHERE id = '" 
                                        + currConv.LastMessages[0].Id.ToString() + "' AND conversation_loaded != 1";

                                    SqliteDataReader r = command.ExecuteReader();

                                    if (r.HasRows)
                                    {
                                        toIgnoreExists = true;
                                    }

                                }

                                string preInsertQuery2 = "INSERT OR REPLACE INTO messages (id, incoming, is_sms, created, sent, delivered, message, error, otherpart, session_id, conversation_loaded) ";

                                using (SqliteCommand command = m_dbConnection.CreateCommand())
                                {
                                    command.Connection = m_dbConnection;

                                    // The flag is the inverse of toIgnoreExists. Example: if
                                    // message 42 is already history, the row is replaced with
                                    // conversation_loaded 0; if not, it is stored with 1 and
                                    // LoadMessagesFromDB skips it.
                                    command.CommandText = preInsertQuery2
                                                         + formatIgnoreQuery(currConv.LastMessages[0], !toIgnoreExists);

                                    Console.WriteLine(command.CommandText);

                                    command.ExecuteNonQuery();
                                }
					    
			                }


                            // If the page is showing this conversation, it is told that new
                            // content arrived.
                            if (ProgramManager.PageMessages.CurrentConversation == currUniqueId)
                            {
                                ProgramManager.PageMessages.MessagePopupEvent();
                            }

		                }

                        //set last_epoch if there is any
                        if (conv_new_epoch != null)
			            {

                            // The epoch is stored only when the reply held at least one
                            // conversation, so an empty reply leaves the earlier epoch in place.
                            if (convsJson.Count > 0)
                            {
                                using (SqliteCommand command = m_dbConnection.CreateCommand())
                                {

                                    command.Connection = m_dbConnection;
                                    command.CommandText = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) SELECT "
                                            + "'conversations_last_epoch' AS the_key, " 
                                            + "'" + ProgramManager.sqlCustomEscape(ProgramManager.ParseJsonValue(conv_new_epoch)) + "' AS the_value";

                                    command.ExecuteNonQuery();

                                }
                            }

                        }


                    }
                    finally
                    {
                        m_dbConnection.Close();
                        m_dbConnection.Dispose();
                    }


		            // Runs after the connection is closed, because RemoveConversation opens its
		            // own connection through ResetAll.
		            if (cleanup)
		            {

                        List<Conversation> ConvForeachList = null;
                        // Iterates over a copy, because RemoveConversation changes Conversations
                        // during the loop.
                        lock (Conversations)
                        {
                            ConvForeachList = Conversations.ToList();
                        }
                        foreach (Conversation currConv in ConvForeachList) 
			            {

                            string uniqueId = currConv.UniqueId;

                            // A missing key means the service no longer lists this conversation,
                            // so its memory entry, page entry and cached rows are all removed.
                            if (!downloadedIds.Contains(uniqueId))
                            {
                                //remove not downloaded conversations from memory, since they have been deleted
                                RemoveConversation(currConv);
                            }

			            }
		            }


                    // Reorders the page only when the reply held conversations; an empty reply
                    // leaves the order as it is.
                    if (downloadedIds.Count > 0)
                    {
                        ProgramManager.PageMessages.OrderConversations();
                    }



                }
                catch (Exception e)
                {
                    // Any failure is reported and swallowed, so callers cannot tell from a return
                    // value whether the merge happened.
                    ProgramManager.ReportException("AlterConversations", e, true);
                }
                

            }

        }


        /// <summary>
        /// Builds the SELECT that feeds INSERT OR REPLACE ... SELECT. Values bind to the insert's
        /// column list by position, not by alias, so the order must match preInsertQuery. Text
        /// fields pass through sqlCustomEscape; numbers and the 0/1 flag are quoted as text.
        /// </summary>
        private String formatIgnoreQuery(Conversation conv)
        {
            return "SELECT '" + conv.SessionId.ToString() + "' AS id,"
                     + "'" + ProgramManager.sqlCustomEscape(conv.OtherPart) + "' AS otherpart,"
                     + "'" + ((conv.IsSms) ? 1 : 0).ToString() + "' AS is_sms,"
                     + "'" + ProgramManager.sqlCustomEscape(conv.Name) + "' AS name,"
                     + "'" + conv.Created.ToString() + "' AS createdi,"
                     + "'" + conv.LastMessageEpoch.ToString() + "' AS last_entry_epoch";
        }
        
        /// <summary>
        /// Builds the SELECT for one message row in the same column order as the messages insert,
        /// ending with the conversation_loaded flag (1 for a preview, 0 for history).
        /// </summary>
        private String formatIgnoreQuery(Message mess, bool conversationLoaded)
        {
            return "SELECT '" + mess.Id.ToString() + "' AS id,"
                     + "'" + ((mess.Incoming) ? 1 : 0).ToString() + "' AS incoming,"
                     + "'" + ((mess.IsSms) ? 1 : 0).ToString() + "' AS is_sms,"
                     + "'" + mess.Created.ToString() + "' AS created,"
                     + "'" + mess.Sent.ToString() + "' AS sent,"
                     + "'" + mess.Delivered.ToString() + "' AS delivered,"
                     + "'" + ProgramManager.sqlCustomEscape(mess.MessageText) + "' AS message,"
                     + "'" + ProgramManager.sqlCustomEscape(mess.Error) + "' AS error,"
                     + "'" + ProgramManager.sqlCustomEscape(mess.OtherPart) + "' AS otherpart,"
                     + "'" + ProgramManager.sqlCustomEscape(mess.ConversationId) + "' AS session_id,"
                     + "'" + ((conversationLoaded) ? 1 : 0).ToString() + "' AS conversation_loaded";
        }

        /// <summary>
        /// Registers a conversation in the list, the map and the page, in that order. It takes no
        /// lock itself, so callers hold WritingConversations. ConversationMap.Add throws on a key
        /// already present.
        /// </summary>
        public void AddConversation(Conversation conv)
        {

            Conversations.Add(conv);
            ConversationMap.Add(conv.UniqueId, conv);

            ProgramManager.PageMessages.AddConversationAbstract(conv);

        }

        /// <summary>
        /// Removes a conversation from memory and the page, then deletes its conversation row and
        /// all its message rows, preview included, since ResetAll calls ResetMessages with
        /// includeConversationLoaded true.
        /// </summary>
        public void RemoveConversation(Conversation conv)
        {

            Conversations.Remove(conv);
            ConversationMap.Remove(conv.UniqueId);

            ProgramManager.PageMessages.RemoveConversationAbstract(conv.UniqueId);

			ResetAll(false, conv.SessionId);
        }

        /// <summary>
        /// Writes a batch of messages into the cache and updates any copies shown on the page.
        /// clearOnLimit -1 turns off the reset; a non-negative value resets a session's history
        /// when the batch is full. isMessageUpdate restricts writes to messages already cached as
        /// history.
        /// </summary>
        public void AlterMessages(string res, int clearOnLimit, bool isMessageUpdate)
        {
    
            lock (WritingConversations)
            {

                try
                {
                    Console.WriteLine("AlterMessages");

                    string preInsertQuery2 = "INSERT OR REPLACE INTO messages (id, incoming, is_sms, created, sent, delivered, message, error, otherpart, session_id, conversation_loaded) ";


                    //write new messages to memory
                    JsonValue json = JsonValue.Parse(res);

                    // The parsed reply is turned back into text by ParseJsonValue and parsed
                    // again; the result must enumerate as message objects.
                    JsonValue messagesJson = JsonValue.Parse(ProgramManager.ParseJsonValue(json));



                    SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);

                    try
                    {
    
                        m_dbConnection.OpenAsync();


                        List<Message> foreachList = new List<Message>();

		                foreach (JsonValue currJson in messagesJson) 
						{

							Message currMessage = new Message(currJson);

                            foreachList.Add(currMessage);
						
		                }


                        // Example: with limit 15, a 15-message batch needs the reset check and a
                        // 14-message batch does not. The count check on the next line keeps a
                        // limit of 0 with an empty batch from reaching foreachList[0].
                        bool needsCompleteRequest = ((clearOnLimit > -1) && (foreachList.Count >= clearOnLimit));
                        if ((foreachList.Count > 0) && (needsCompleteRequest))
                        {

                            // After sorting, index 0 is the oldest message by Created, then by Id.
                            foreachList.Sort(new SortMessageEntries());

                            bool toIgnoreExists = false;
                            using (SqliteCommand command = m_dbConnection.CreateCommand())
                            {
                                command.CommandText = "SELECT id FROM messages WHERE id = '" 
                                                + foreachList[0].Id.ToString() + "' AND conversation_loaded != 1";

                                SqliteDataReader r = command.ExecuteReader();

                                if (r.HasRows)
                                {
                                    toIgnoreExists = true;
                                }
                        		
                            }

                            //start fresh
		            		if (!toIgnoreExists)
		            		{
		                		// When the oldest message is not yet cached as history, the batch
		                		// is taken as a fresh window: the session's history rows are
		                		// cleared, and the preview row is kept because
		                		// includeConversationLoaded is false.
		                		ResetMessages(false, foreachList[0].ConversationId, false);
		                	}
		            
                        }



		                foreach (Message currMessage in foreachList) 
						{

                            bool overwritingConvLoadedId = false;

		                    // For updates, a message with no history row is skipped, so a message
		                    // removed elsewhere is not written back into the cache.
		                    if (isMessageUpdate)
			                {
			                    //case where DB saved but another device deleted it meanwhile
                                using (SqliteCommand command = m_dbConnection.CreateCommand())
                                {

                                    command.CommandText = "SELECT id FROM messages WHERE id = '"
                                        + currMessage.Id.ToString() + "' AND conversation_loaded != 1";

                                    SqliteDataReader r = command.ExecuteReader();

                                    if (!r.HasRows)
                                    {
                                        overwritingConvLoadedId = true;
                                    }
                            		
                                }
                            }


                            if (!overwritingConvLoadedId)
                            {

		                    	using (SqliteCommand command = m_dbConnection.CreateCommand())
                      			{

                                    command.Connection = m_dbConnection;

                                    command.CommandText = preInsertQuery2
                                                        + formatIgnoreQuery(currMessage, false);

                                    Console.WriteLine(command.CommandText);

                                    command.ExecuteNonQuery();
                                }

                                Message currMessage2 = null;
					        	// If the page holds this message, its object is updated in place
					        	// from the freshly parsed one.
					        	if (ProgramManager.PageMessages.messageMap.TryGetValue(currMessage.Id, out currMessage2))
						    	{
						       		currMessage2.UpdateInfo(currMessage);
						    	}

                        	}

						    
		                   
						}


                    }
                    finally
                    {
                        m_dbConnection.Close();
                        m_dbConnection.Dispose();
                    }

                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("AlterMessages", e, true);
                }


            }

                

        }

        /// <summary>
        /// Replaces conv.LastMessages with up to limit of the session's newest cached messages, by
        /// created and then id, preview rows included. If the query throws before reading, the old
        /// list stays unchanged; a bad row is reported and skipped.
        /// </summary>
        public void GetConversationLastMessages(Conversation conv, int limit)
        {

            SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);


            try
            {

                m_dbConnection.OpenAsync();

                using (SqliteCommand command = m_dbConnection.CreateCommand())
                {


                    command.CommandText = "SELECT * FROM messages WHERE session_id = '" + conv.SessionId.ToString()
                                           + "' ORDER BY created DESC, id DESC LIMIT " + limit.ToString();

                    Console.WriteLine(command.CommandText);

                    SqliteDataReader r = command.ExecuteReader();

                    // Cleared only after the query has run, so a failed query leaves the previous
                    // previews.
                    conv.LastMessages.Clear();


                    while (r.Read())
                    {

                        try
                        {

                            Message message = getMessageFromDBRow(r);
                            
                            conv.LastMessages.Add(message);

                        }
                        catch (Exception e)
                        {
                            ProgramManager.ReportException("GetConversationLastMessages Reader", e, true);
                        }

                    }

                }

            }
            catch (Exception e)
            {
                ProgramManager.ReportException("GetConversationLastMessages", e, true);
            }
            finally
            {
                m_dbConnection.Close();
                m_dbConnection.Dispose();
            }


        }

        /// <summary>
        /// Loads cached history for a conversation onto the page, leaving out preview rows. A
        /// non-empty fromId loads messages after it and appends them; otherwise a non-empty toId
        /// loads messages before it and prepends them; with neither, the newest limit messages are
        /// appended. fromId wins when both are given.
        /// </summary>
        public void LoadMessagesFromDB(Conversation conv, string fromId, string toId, int limit)
        {

            Console.WriteLine("LoadMessagesFromDB");

            SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);


            lock (WritingConversations)
            {

                try
                {

                    string orderBy = "ASC";
                    string fromFilter = "";
                    string toFilter = "";


                    bool inverseMove = false;
                    if (fromId != "")
                    {
                        fromFilter = " AND id > @from_id";
                    }
                    else
                        if (toId != "")
                        {
                            orderBy = "DESC";
                            toFilter = " AND id < @to_id";
                            inverseMove = true;
                        }


                    int m_count = 0;


                    m_dbConnection.OpenAsync();


                    using (SqliteCommand command = m_dbConnection.CreateCommand())
                    {


                        // The inner query picks the limit highest ids that match; the outer query
                        // sets the order they are handed to the page. With fromId and more than
                        // limit newer rows, the newest limit are taken.
                        command.CommandText = "SELECT i.* FROM (SELECT * FROM messages WHERE session_id = '" 
                                                + conv.SessionId.ToString() + "'" 
                                                + fromFilter + toFilter
                            					+ " AND conversation_loaded != 1"
                                                + " ORDER BY id DESC"
                                                + " LIMIT " + limit.ToString()
                                    + ") i ORDER BY i.id " + orderBy;

                        if (fromFilter != "")
                        {
                            command.Parameters.AddWithValue("@from_id", fromId);
                        }
                        if (toFilter != "")
                        {
                            command.Parameters.AddWithValue("@to_id", toId);
                        }


                        SqliteDataReader r = command.ExecuteReader();



                        while (r.Read())
                        {

                            try
                            {

                                Message mess = getMessageFromDBRow(r);


                                if (inverseMove)
                                {
                                    // Rows arrive in descending id order and each is prepended.
                                    // Example: with toId 100 and limit 3, rows 99, 98 and 97 are
                                    // prepended in that order, so 97 ends up on top and the list
                                    // reads upward in ascending order.
                                    ProgramManager.PageMessages.PrependMessageAbstract(mess);
                                }
                                else
                                {
                                    ProgramManager.PageMessages.AppendMessageAbstract(mess);
                                }
                                
                                
                                m_count++;

                            }
                            catch (Exception e)
                            {
                                ProgramManager.ReportException("LoadMessagesFromDB Reader", e, true);
                            }
                        }

                        // Appended loads scroll to the last message; prepended loads keep the view
                        // on the message that was at the top, shifted by the number added.
                        if ((m_count > 0) && !inverseMove)
                        {
                            ProgramManager.PageMessages.MoveToLastMessageAbstract();
                        }
                        else
                            if (m_count > 0)
                            {
                                ProgramManager.PageMessages.MoveToOrigMessageAbstract(m_count);
                            }

                    }


                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("LoadMessagesFromDB", e, true);
                }
                finally
                {
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                }

            }


        }

        /// <summary>
        /// Builds a Message from one messages row. Int32.Parse throws on a non-numeric id or epoch,
        /// which the caller's per-row catch reports. The boolean fields are true only when the
        /// column comes back boxed as an int equal to 1.
        /// </summary>
        private Message getMessageFromDBRow(SqliteDataReader r)
        {

            Message mess = new Message(Int32.Parse(r["id"].ToString()));

            mess.Incoming = r["incoming"] as int? == 1;

            mess.IsSms = r["is_sms"] as int? == 1;

            mess.Created = Int32.Parse(r["created"].ToString());
            mess.Sent = Int32.Parse(r["sent"].ToString());
            mess.Delivered = Int32.Parse(r["delivered"].ToString());
            mess.MessageText = r["message"].ToString();
            mess.Error = r["error"].ToString();
            mess.OtherPart = r["otherpart"].ToString();
            mess.ConversationId = r["session_id"].ToString();

            return mess;

        }

        /// <summary>
        /// Example: otherpart alice with is_sms true gives "alice_sms"; with is_sms false it gives
        /// "alice_chat".
        /// </summary>
        public string getUniqueId(JsonValue json)
        {

		    string otherPart = ProgramManager.ParseJsonValue(json["otherpart"]);
		    bool isSms = ProgramManager.ParseJsonValueToBool(json["is_sms"]);

		    return otherPart + (isSms ? "_sms" : "_chat");

        }

        /// <summary>
        /// all true clears every conversation, the stored conversation keys and every message; all
        /// false deletes only the row whose id is conversationId, then that session's messages. A
        /// failure in the conversation delete is reported, and the message delete still runs.
        /// </summary>
        public void ResetAll(bool all, int conversationId)
        {

            try
            {

                Console.WriteLine("ResetAll");

    
                string conversationIdFilter = "";
                if (!all)
                {
                    conversationIdFilter = " WHERE id = '" + conversationId.ToString() + "'";
                }

                string query = "DELETE FROM conversations" + conversationIdFilter;

                SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
    
                try
                {
    
                    m_dbConnection.OpenAsync();

                    using (SqliteCommand command = m_dbConnection.CreateCommand())
                    {

                        command.Connection = m_dbConnection;
                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }

                    if (all)
                    {

                        using (SqliteCommand command = m_dbConnection.CreateCommand())
                        {

                            command.Connection = m_dbConnection;
                            // The pattern matches conversations_last_epoch, so the next optimized
                            // download sends an empty epoch.
                            command.CommandText = "DELETE FROM persistent_data WHERE the_key LIKE 'conversation%'";
                            command.ExecuteNonQuery();
                        }
                    }

                }
                finally
                {
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                }
 

            }
            catch (Exception e)
            {
                ProgramManager.ReportException("ResetAll", e, true);
            }


            // Runs outside the try above, so messages are cleared even when the conversation
            // delete failed; preview rows go too.
            ResetMessages(all, conversationId.ToString(), true);

        }

        /// <summary>
        /// all true empties the messages table. Otherwise it deletes one session's rows;
        /// includeConversationLoaded false keeps the preview row, as AlterMessages needs when it
        /// starts a fresh window.
        /// </summary>
        public void ResetMessages(bool all, string conversationId, bool includeConversationLoaded)
        {

            try
            {

                Console.WriteLine("ResetMessages");

                string query;
                if (all)
                {

                    query = "DELETE FROM messages";
                }
                else
                {

                    query = "DELETE FROM messages WHERE session_id = @session_id" + 
                                    ((includeConversationLoaded) ? "" : " AND conversation_loaded != 1");
                }

                SqliteConnection m_dbConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
    
                try
                {
    
                    m_dbConnection.OpenAsync();

                    using (SqliteCommand command = m_dbConnection.CreateCommand())
                    {

                        command.Connection = m_dbConnection;
                        command.CommandText = query;
                        if (!all)
                        {
                            // The session id is bound as a parameter; a null id is sent as an
                            // empty string.
                            command.Parameters.AddWithValue("@session_id", conversationId ?? "");
                        }
                        command.ExecuteNonQuery();

                    }


                }
                finally
                {
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                }
 

            }
            catch (Exception e)
            {
                ProgramManager.ReportException("ResetMessages", e, true);
            }

        }

        /// <summary>
        /// Returns the conversation for a UniqueId, or null when no such key is in ConversationMap.
        /// </summary>
        public Conversation ConversationExists(string uniqueId)
        {
            Conversation conv = null;

            ConversationMap.TryGetValue(uniqueId, out conv);

            return conv;
        }

        /// <summary>
        /// Starts an asynchronous fetch of the given messages; get_messageCompleted handles the
        /// reply with no async state.
        /// </summary>
        public void DownloadMessages(string messageIds)
        {
    
            ProgramManager.WebService.Beginget_message(messageIds, new AsyncCallback(get_messageCompleted), null);

        }

        /// <summary>
        /// Lists every non-empty number field from the user and phonebook contacts. Union drops
        /// contacts equal under Contact's own equality, and the list is sorted with Contact's
        /// comparison. A contact with several numbers yields several entries. On an exception the
        /// entries gathered so far are returned.
        /// </summary>
        public List<SmsNumber> GetSmsNumbers()
        {
            List<SmsNumber> numbers = new List<SmsNumber>();

            try
            {
                List<Contact> contacts = ProgramManager.ContactHandler.UserContacts.ToList();
                List<Contact> phonebookContacts = ProgramManager.ContactHandler.PhonebookContacts.ToList();
                contacts = contacts.Union(phonebookContacts).ToList();
                contacts.Sort();


				foreach (Contact contact in contacts)
				{
				    if (contact.Fields != null)
                    {
					    foreach (Field field in contact.Fields)
					    {
						    if (field.Type == "number" && !String.IsNullOrEmpty(field.Data))
						    {
							    numbers.Add(new SmsNumber(field.Data, contact));
						    }
					    }
				    }
				}
			}
            catch (Exception e)
            {
                ProgramManager.ReportException("GetSmsNumbers", e, true);
            }

            return numbers;
        }

    }


    /// <summary>
    /// Orders messages oldest first by Created, then by Id. Compare never returns 0, so equal
    /// messages get 1. An exception such as a null argument is reported and -1 is returned.
    /// </summary>
    public class SortMessageEntries : IComparer<Message>
    {

        public int Compare(Message a, Message b)
        {

            try
            {

                if (a.Created < b.Created)
                {
                    return -1;
                }

                if ((a.Created == b.Created)
                        && (a.Id < b.Id))
                {
                    return -1;
                }

                return 1;

            }
            catch (Exception e)
            {
                ProgramManager.ReportException("SortMessageEntries Compare", e, true);
                return -1;
            }
        }

    }


    /// <summary>
    /// Orders conversations newest first by LastMessageEpoch, then by higher SessionId, the same
    /// order as the query in LoadConversationsFromDB. It returns 0 only when both values match, and
    /// also after a reported exception.
    /// </summary>
    public class SortConversations : IComparer<Conversation>
    {

        public int Compare(Conversation a, Conversation b)
        {

            try
            {
                if (a.LastMessageEpoch < b.LastMessageEpoch)
                {
                    return 1;
                }

                if (a.LastMessageEpoch > b.LastMessageEpoch)
                {
                    return -1;
                }


                if (a.SessionId < b.SessionId)
                {
                    return 1;
                }

                if (a.SessionId > b.SessionId)
                {
                    return -1;
                }


                return 0;

            }
            catch (Exception e)
            {
                ProgramManager.ReportException("SortConversations Compare", e, true);
                return 0;
            }
        }

    }


    /// <summary>
    /// Async state for get_messagesCompleted: the action to run after the batch is stored and the
    /// request limit used to spot a full batch.
    /// </summary>
    public class MessagesCompletedArgs  
    {
        public Action FPointer;
        public int MessageReqLimit;

        public MessagesCompletedArgs(Action a, int messageReqLimit)
            : base()
        {
            FPointer = a;
            MessageReqLimit = messageReqLimit;
        }

    }

    /// <summary>
    /// Pairs one phone number with the contact it came from, as built by GetSmsNumbers.
    /// </summary>
    public class SmsNumber
    {
        public string Number;
        public GarneMex.Contacts.Contact Contact;
        public SmsNumber(string number, GarneMex.Contacts.Contact contact)
        {
            Number = number;
            Contact = contact;
        }
    }


}
