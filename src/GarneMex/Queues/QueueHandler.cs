using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Json;
using System.Linq;
using System.Net;
using System.Threading;
using Mono.Data.Sqlite;

namespace GarneMex.Queues
{
	public abstract class QueueHandler
	{
		public readonly object WritingToQueues = new object();
		public List<Queue> Queues = new List<Queue>();
		public Dictionary<string, Queue> QueuesMap = new Dictionary<string, Queue>();
		public bool NeedsSubscribing = false;
        public Queue queueInPopup;
		
		public enum EventTypes
		{
			queues_cleared,
			all_queues_loaded_and_ready,
			queue_updated_and_ready
		}
		
		private Dictionary<QueueHandler.EventTypes, QueueHandlerEventHandler> eventDelegates = new Dictionary<QueueHandler.EventTypes, QueueHandlerEventHandler>();
		private SubscriptionFactory queueSubscriptions = new SubscriptionFactory();
		
		public abstract void InitAbstract();
		
		public abstract void UpdateNotLoggedonQueueMembers(string[] contactIDs);
	
		public void Init()
		{
			InitAbstract();
		}



		public void get_queues_infoCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endget_queues_info (ar);
				if (strResult == null)
					return;
				QueueInfoDownloaded (JsonValue.Parse (strResult));
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("get_queues_infoCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void login_to_all_queuesCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endlogin_to_all_queues (ar);
				if (!string.IsNullOrEmpty (strResult))
				{
					foreach (Queue queue in Queues)
					{
						queue.SetStatus (QueueStatus.Online, false);
					}
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("login_to_all_queuesCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void logout_from_all_queuesCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endlogout_from_all_queues (ar);
				if (!string.IsNullOrEmpty(strResult))
				{
					foreach (Queue queue in Queues)
					{
						queue.SetStatus (QueueStatus.Offline, false);
					}
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("logout_from_all_queuesCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void login_to_queueCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endlogin_to_queue (ar);
				if (strResult != null)
				{
					Queue queue = null;
					if (!QueuesMap.TryGetValue (strResult, out queue))
					{
						return;
					}
					ProgramManager.QueueHandler.QueueUpdateHandler (queue.ID);
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("login_to_queueCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void logout_from_queueCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endlogout_from_queue (ar);
				if (strResult != null)
				{
					Queue queue = null;
					if (!QueuesMap.TryGetValue (strResult, out queue))
					{
						return;
					}
					ProgramManager.QueueHandler.QueueUpdateHandler (queue.ID);
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("logout_from_queueCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void pause_in_queueCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endpause_in_queue (ar);
				if (strResult != null)
				{
					if (strResult == "all")
					{
						ProgramManager.QueueHandler.QueueUpdateHandler (Queues.ToList ().ConvertAll (q => q.ID).ToArray ());
					}
					else
					{
						Queue queue = null;
						if (!QueuesMap.TryGetValue (strResult, out queue))
						{
							return;
						}
						ProgramManager.QueueHandler.QueueUpdateHandler (queue.ID);
					}
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("pause_in_queueCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void unpause_in_queueCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endunpause_in_queue (ar);
				if (strResult != null)
				{
					if (strResult == "all")
					{
						ProgramManager.QueueHandler.QueueUpdateHandler (Queues.ToList ().ConvertAll (q => q.ID).ToArray ());
					}
					else
					{
						Queue queue = null;
						if (!QueuesMap.TryGetValue (strResult, out queue))
						{
							return;
						}
						ProgramManager.QueueHandler.QueueUpdateHandler (queue.ID);
					}
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("unpause_in_queueCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}

		public void get_notloggedon_usersCompleted (IAsyncResult ar)
		{
			try
			{
				string strResult = ProgramManager.WebService.Endget_notloggedon_users (ar);
				if (strResult == null)
					return;

				string[] contactIDs = strResult.TrimStart ('[').TrimEnd (']').Replace ("\"", "").Split (',');

				UpdateNotLoggedonQueueMembers (contactIDs);
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("get_notloggedon_usersCompleted", err, true);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar (true);
			}
		}
		
		public void AddEventDelegate (EventTypes type, QueueHandlerEventHandler apiEvent)
		{
			if (!eventDelegates.ContainsKey (type))
			{
				eventDelegates.Add (type, null);
			}
			eventDelegates[type] = (QueueHandlerEventHandler) Delegate.Combine (eventDelegates[type],apiEvent);
		}
		
		public void RemoveEventDelegate (EventTypes type, QueueHandlerEventHandler apiEvent)
		{
			eventDelegates[type] = (QueueHandlerEventHandler) Delegate.Remove (eventDelegates[type],apiEvent);
		}

		public void PauseAll ()
		{
			ProgramManager.MainHandler.HideLoadingBar (false);
			ProgramManager.WebService.Beginpause_in_queue ("", ProgramManager.Extension, true, new AsyncCallback (pause_in_queueCompleted), null);
		}

		public void ResumeAll ()
		{
			ProgramManager.MainHandler.HideLoadingBar (false);
			ProgramManager.WebService.Beginunpause_in_queue ("", ProgramManager.Extension, true, new AsyncCallback (unpause_in_queueCompleted), null);
		}

		public void LoginAll ()
		{
			ProgramManager.MainHandler.HideLoadingBar (false);
			ProgramManager.WebService.Beginlogin_to_all_queues (ProgramManager.Extension, new AsyncCallback (login_to_all_queuesCompleted), null);
		}

		public void LogoutAll ()
		{
			ProgramManager.MainHandler.HideLoadingBar (false);
			ProgramManager.WebService.Beginlogout_from_all_queues (ProgramManager.Extension, new AsyncCallback (logout_from_all_queuesCompleted), null);
		}

		public void Reset (bool soft, bool downloadNewData)
		{
			Monitor.Enter (WritingToQueues);
			try
			{
				var statements = new List<string> { "DELETE FROM persistent_data WHERE the_key LIKE '%queue%'" };
				if (!soft)
				{
					ProgramManager.PageQueues.ClearQueues ();
					Queues.Clear ();
					QueuesMap.Clear ();
					statements.Add ("DELETE FROM queues");
					statements.Add ("DELETE FROM queue_members");
				}

				using (SqliteConnection conn = new SqliteConnection ("Data Source=" + ProgramManager.dbPath))
				{
					conn.OpenAsync ();

					SqliteTransaction transaction = conn.BeginTransaction ();
					try
					{
						foreach (string statement in statements)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								Console.WriteLine (statement);
								command.CommandText = statement;
								command.ExecuteNonQuery ();
							}
						}
					}
					finally
					{
						transaction.Commit ();
						conn.Close ();
						conn.Dispose ();
					}
				}
				
				if (downloadNewData)
				{
					Thread t = ProgramManager.ThreadHandler.CreateThread (delegate ()
					{
						DownloadAndSubscribe ();
					});
					t.Start ();
				}
			}
			finally
			{
				Monitor.Exit (WritingToQueues);
			}
		}

		public bool DownloadAndSubscribe ()
		{
			bool success = false;
			try
			{
				if (!ProgramManager.UserRights.GetRight (UserRights.Right.queues_member))
				{
					Console.WriteLine ("No queue rights");
					return false;
				}

				ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName ("downloading_queues"));
				Console.WriteLine ("Downloading all queues");
				string update_time_epoc = "0";
				string last_id = "";
				SqliteConnection conn = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
				conn.OpenAsync ();

				using (SqliteCommand command = conn.CreateCommand ())
				{
					command.CommandText = "SELECT the_key, the_value from persistent_data WHERE the_key IN('queues_last_epoch', 'queues_last_id')";
					SqliteDataReader reader = command.ExecuteReader ();

					while (reader.Read ())
					{
						if (reader["the_key"].ToString () == "queues_last_epoch")
						{
							update_time_epoc = reader["the_value"].ToString ();
						}
						else if (reader["the_key"].ToString () == "queues_last_id")
						{
							last_id = reader["the_value"].ToString ();
						}
					}
				}
				string insertQueuesStatement = "INSERT OR REPLACE INTO queues (id, extension, name)";
				string insertQueueMembersStatement = "INSERT OR REPLACE INTO queue_members (queue_id, member_id, paused)";
				string deleteQueueMembersStatement = "DELETE FROM queue_members WHERE queue_id IN ";
				int memberCounter = 0;
				int queueCounter = 0;
				
				string queueInfoString =  ProgramManager.WebService.get_queues_info
                    (
                        "",
                        "{\"last_epoch\":\"" + update_time_epoc + "\",\"last_id\":\"" + last_id + "\"}"
                    );
				
#if __ANDROID__
				Console.WriteLine (queueInfoString);
#endif

				JsonValue queueInfo = JsonValue.Parse (queueInfoString);
				JsonValue queuesAsJsonValue = null;
				JsonValue timeStamp = null;
				bool ext_rights_changed = false;
				bool database_changed = false;

				if (queueInfo != null && queueInfo.JsonType == JsonType.Object)
				{
					if (queueInfo.ContainsKey ("queues"))
					{
						queuesAsJsonValue = JsonValue.Parse (ProgramManager.ParseJsonValue (queueInfo["queues"]));
					}

					if (queueInfo.ContainsKey ("last_update_info"))
					{
						timeStamp = JsonValue.Parse (ProgramManager.ParseJsonValue (queueInfo["last_update_info"]));
					}

					if (queueInfo.ContainsKey ("ext_rights_changed"))
					{
						ext_rights_changed = ProgramManager.ParseJsonValueToBool (queueInfo["ext_rights_changed"]);
					}

					if (queueInfo.ContainsKey ("queues_changed"))
					{
						database_changed = ProgramManager.ParseJsonValueToBool (queueInfo["queues_changed"]);
					}
				}
				else
				{
					queuesAsJsonValue = queueInfo;
				}


				if (queuesAsJsonValue == null)
				{
					return false;
				}

				if (ext_rights_changed)
				{
					ProgramManager.ThreadHandler.ScheduleReload (true);
					return true;
				}

				if (database_changed)
				{
					Reset (false, false);
					NeedsSubscribing = false;
				}

				Monitor.Enter (WritingToQueues);
				try
				{
					foreach (JsonValue currentQueueAsJson in queuesAsJsonValue)
					{
						Queue currentQueue = new Queue (currentQueueAsJson);
						if (!QueuesMap.ContainsKey (currentQueue.ID))
						{
							Queues.Add (currentQueue);
							QueuesMap.Add (currentQueue.ID, currentQueue);
							ProgramManager.PageQueues.AddQueue (currentQueue);
							queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.queue_update, currentQueue.ID);
							queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.call_start, currentQueue.Extension);
							if (currentQueue.GetQueueStatus () != QueueStatus.Unknown)
							{
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.calllog_update, currentQueue.Extension);
							}
						}
						else
						{
							QueuesMap[currentQueue.ID].UpdateInfo (currentQueueAsJson);
						}
						foreach (QueueMember currentMember in currentQueue.Members)
						{
							if (memberCounter == 0)
							{
								insertQueueMembersStatement += " SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "' AS queue_id," +
								                               "'" + ProgramManager.sqlCustomEscape (currentMember.ID) + "' AS member_id," +
								                               "'" + (currentMember.Paused ? 1 : 0) + "' AS paused";
							}
							else
							{
								insertQueueMembersStatement += " UNION SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "'," +
								                               "'" + ProgramManager.sqlCustomEscape (currentMember.ID) + "'," +
								                               "'" + (currentMember.Paused ? 1 : 0) + "'";
							}
							memberCounter++;
						}
						deleteQueueMembersStatement += (queueCounter == 0 ? "(" : ",") + "'" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "'";
						if (queueCounter == 0)
						{
							insertQueuesStatement += " SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "' AS id ," +
							                      "'" + ProgramManager.sqlCustomEscape (currentQueue.Extension) + "' AS extension," +
							                      "'" + ProgramManager.sqlCustomEscape (currentQueue.Name) + "' AS name";
						}
						else
						{
							insertQueuesStatement += " UNION SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "'," +
							                      "'" + ProgramManager.sqlCustomEscape (currentQueue.Extension) + "'," +
							                      "'" + ProgramManager.sqlCustomEscape (currentQueue.Name) + "'";
						}
						queueCounter++;
					}
					if (NeedsSubscribing)
					{
						SubscribeAll ();
						NeedsSubscribing = false;
					}
					queueSubscriptions.SendSubscriptions ();
					queueSubscriptions.ClearSubscriptionList ();

					SqliteTransaction transaction = conn.BeginTransaction ();

					try
					{
						if (queueCounter > 0)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = insertQueuesStatement;
								command.ExecuteNonQuery ();
							}
							deleteQueueMembersStatement += ")";
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = deleteQueueMembersStatement;
								command.ExecuteNonQuery ();
							}
						}

						if (memberCounter > 0)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = insertQueueMembersStatement;
								command.ExecuteNonQuery ();
							}
						}

						if (timeStamp != null)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) " +
									" SELECT 'queues_last_epoch' AS the_key, '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (timeStamp["time"])) + "' AS the_value" +
									" UNION SELECT 'queues_last_id', '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (timeStamp["id"])) + "'";
#if __ANDROID__
								Console.WriteLine (command.CommandText);
#endif
								command.ExecuteNonQuery ();
							}
						}

						transaction.Commit ();
					}
					catch (Exception e)
					{
						ProgramManager.ReportException ("DownloadAndSubscribe Queues Commit", e, true);
						try
						{
							transaction.Rollback ();
						}
						catch (Exception e2)
						{
							ProgramManager.ReportException ("DownloadAndSubscribe Queues Rollback", e2, true);
						}
					}
					finally
					{
						conn.Close ();
						conn.Dispose ();
					}

					Console.WriteLine ("All queues are downloaded!");
					if (eventDelegates.ContainsKey (EventTypes.all_queues_loaded_and_ready))
					{
						eventDelegates[EventTypes.all_queues_loaded_and_ready]?.Invoke ();
					}
				}
				finally
				{
					Monitor.Exit (WritingToQueues);
				}

				success = true;
			}
			catch(WebException err)
			{
				success = false;
				ProgramManager.WebExceptionHandler ("DownloadAndSubscribe Queues", err);
				ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName ("loading_saved_queues"));
			}
			catch(Exception err)
			{
				success = false;
				ProgramManager.ReportException ("DownloadAndSubscribe Queues", err, true);
			}
			return success;
		}

		public void LoadSavedQueuesFromDB ()
		{
			if (!ProgramManager.UserRights.GetRight (UserRights.Right.queues_member))
			{
				Console.WriteLine ("No queue rights");
				return;
			}

			Console.WriteLine ("Loading queues from the database!");
			Monitor.Enter (WritingToQueues);
			try
			{
				using (SqliteConnection conn = new SqliteConnection ("Data Source=" + ProgramManager.dbPath))
				{
					conn.OpenAsync ();

					try
					{
						Dictionary<string, List<QueueMember>> members = new Dictionary<string, List<QueueMember>> ();
						using (SqliteCommand command = conn.CreateCommand ())
						{
							command.CommandText = "SELECT * from queue_members";
							SqliteDataReader reader = command.ExecuteReader ();

							while (reader.Read ())
							{
								string queue_id = reader["queue_id"].ToString ();
								bool paused = (reader["paused"] as int? == 1);
								QueueMember queueMember = new QueueMember (reader["member_id"].ToString (), paused);
								if (!members.ContainsKey (queue_id))
								{
									members.Add (queue_id, new List<QueueMember> { queueMember });
								}
								else
								{
									members[queue_id].Add (queueMember);
								}
							}
						}

						using (SqliteCommand command = conn.CreateCommand ())
						{
							command.CommandText = "SELECT * from queues ORDER BY name";
							SqliteDataReader reader = command.ExecuteReader ();

							while (reader.Read ())
							{
								Queue currentQueue = new Queue (reader["id"].ToString ());
								currentQueue.Extension = reader["extension"].ToString ();
								currentQueue.Name = reader["name"].ToString ();
								currentQueue.ID = reader["id"].ToString ();
								
								if (members.ContainsKey (currentQueue.ID))
								{
									currentQueue.Members = members[currentQueue.ID];
								}

								QueuesMap.Add (currentQueue.ID, currentQueue);
								Queues.Add (currentQueue);
								ProgramManager.PageQueues.AddQueue (currentQueue);
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.queue_update, currentQueue.ID);
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.call_start, currentQueue.Extension);
								if (currentQueue.GetQueueStatus () != QueueStatus.Unknown)
								{
									queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.calllog_update, currentQueue.Extension);
								}
							}
						}
					}
					finally
					{
						conn.Close ();
						conn.Dispose ();
					}
				}

				Console.WriteLine ("All queues are downloaded!");
				if (eventDelegates.ContainsKey (EventTypes.all_queues_loaded_and_ready))
				{
					eventDelegates[EventTypes.all_queues_loaded_and_ready]?.Invoke ();
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("LoadSavedQueuesFromDB", err, true);
			}
			finally
			{
				Monitor.Exit (WritingToQueues);
			}
		}

		public void SubscribeAll ()
		{
			SubscriptionFactory sub = new SubscriptionFactory ();
			foreach (Queue queue in Queues.ToList ())
			{
				sub.CreateSubscription (SubscriptionFactory.EventTypes.queue_update, queue.ID);
				sub.CreateSubscription (SubscriptionFactory.EventTypes.call_start, queue.Extension);
				if (queue.GetQueueStatus () != QueueStatus.Unknown)
				{
					sub.CreateSubscription (SubscriptionFactory.EventTypes.calllog_update, queue.Extension);
				}
			}
			sub.SendSubscriptions ();
		}

		public void QueueUpdateHandler (params string[] queueIDs)
		{
			try
			{
				MyJsonList queues = new MyJsonList ();
				foreach (string queueID in queueIDs)
					queues.Add (queueID);
				ProgramManager.MainHandler.HideLoadingBar (false);
				ProgramManager.WebService.Beginget_queues_info (queues.ToString (), "{\"get_timestamp\":1}", new AsyncCallback (get_queues_infoCompleted), null);
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("QueueUpdateHandler", err, true);
			}
		}
	
		private void QueueInfoDownloaded (JsonValue info)
		{
			if (!ProgramManager.UserRights.GetRight (UserRights.Right.queues_member))
			{
				Console.WriteLine ("No queues_member rights");
				return;
			}

			JsonValue queuesObject = null;
			if (info.JsonType == JsonType.Object && info.ContainsKey ("queues"))
			{
				queuesObject = JsonValue.Parse (ProgramManager.ParseJsonValue (info["queues"]));
			}
			else
			{
				queuesObject = info;
			}

			JsonValue timeStamp = null;
			if (info.JsonType == JsonType.Object && info.ContainsKey ("last_update_info"))
			{
				timeStamp = JsonValue.Parse (ProgramManager.ParseJsonValue (info["last_update_info"]));
			}

			if (queuesObject == null)
			{
				return;
			}

			Monitor.Enter (WritingToQueues);
			try
			{
				using (SqliteConnection conn = new SqliteConnection ("Data Source=" + ProgramManager.dbPath))
				{
					conn.OpenAsync ();

					SqliteTransaction transaction = conn.BeginTransaction ();

					try
					{
						string insertQueuesStatement = "INSERT OR REPLACE INTO queues (id, extension, name)";
						string insertQueueMembersStatement = "INSERT OR REPLACE INTO queue_members (queue_id, member_id, paused)";
						string deleteQueueMembersStatement = "DELETE FROM queue_members WHERE queue_id IN ";
						int queueCounter = 0;
						int memberCounter = 0;
						Console.WriteLine (queuesObject.ToString ());
						foreach (JsonValue currentQueueAsJson in queuesObject)
						{
							Queue currentQueue = new Queue (currentQueueAsJson);
							if (QueuesMap.ContainsKey ((string)currentQueueAsJson["id"]))
							{ //Only update existing queues, as subscriptions will deliver them being added to
							  //the database
								currentQueue = QueuesMap[(string)currentQueueAsJson["id"]];
								currentQueue.UpdateInfo (currentQueueAsJson);
							}
							else
							{ //If we don't know this queue, subscribe as that must mean rights changed
								Console.WriteLine ("Subscribing on missing queues. Happens when rights to queues changes!");
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.queue_update, currentQueue.ID);
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.call_start, currentQueue.Extension);
								queueSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.calllog_update, currentQueue.Extension);
								continue;
							}
							if (queueCounter == 0)
							{
								insertQueuesStatement += " SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "' AS id, " +
								                       "'" + ProgramManager.sqlCustomEscape (currentQueue.Extension) + "' AS extension, " +
								                       "'" + ProgramManager.sqlCustomEscape (currentQueue.Name) + "' AS name";
							}
							else
							{
								insertQueuesStatement += " UNION SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "', " +
								                       "'" + ProgramManager.sqlCustomEscape (currentQueue.Extension) + "', " +
								                       "'" + ProgramManager.sqlCustomEscape (currentQueue.Name) + "'";
							}

							deleteQueueMembersStatement += (queueCounter == 0 ? "(" : ",") + "'" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "'";

							foreach (QueueMember currentMember in currentQueue.Members)
							{
								if (memberCounter == 0)
								{
									insertQueueMembersStatement += " SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "' AS queue_id," +
									                           "'" + ProgramManager.sqlCustomEscape (currentMember.ID) + "' AS member_id," +
									                           "'" + (currentMember.Paused ? 1 : 0) + "' AS paused";
								}
								else
								{
									insertQueueMembersStatement += " UNION SELECT '" + ProgramManager.sqlCustomEscape (currentQueue.ID) + "'," +
									                           "'" + ProgramManager.sqlCustomEscape (currentMember.ID) + "'," +
									                           "'" + (currentMember.Paused ? 1 : 0) + "'";
								}
								memberCounter++;
							}

							queueCounter++;
							Console.WriteLine ("QueueInfoDownload");
						} //foreach updated queue
						queueSubscriptions.SendUnSubscriptions ();

						if (queueCounter > 0)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = insertQueuesStatement;
								command.ExecuteNonQuery ();
							}
							deleteQueueMembersStatement += ")";
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = deleteQueueMembersStatement;
								command.ExecuteNonQuery ();
							}
						}

						if (memberCounter > 0)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = insertQueueMembersStatement;
								command.ExecuteNonQuery ();
							}
						}

						if (timeStamp != null)
						{
							using (SqliteCommand command = conn.CreateCommand ())
							{
								command.Connection = conn;
								command.Transaction = transaction;
								command.CommandText = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) " +
									" SELECT 'queues_last_epoch' AS the_key, '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (timeStamp["time"])) + "' AS the_value" +
									" UNION SELECT 'queues_last_id', '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (timeStamp["id"])) + "'";
								command.ExecuteNonQuery ();
							}
						}

						transaction.Commit ();
					}
					catch (Exception e)
					{
						ProgramManager.ReportException ("QueueInfoDownloaded Commit", e, true);
						try
						{
							transaction.Rollback ();
						}
						catch (Exception e2)
						{
							ProgramManager.ReportException ("QueueInfoDownloaded Rollback", e2, true);
						}
					}
					finally
					{
						conn.Close ();
						conn.Dispose ();
					}
				}
			}
			catch(Exception err)
			{
				ProgramManager.ReportException ("QueueInfoDownloaded", err, true);
			}
			finally
			{
				Monitor.Exit (WritingToQueues);
			}
			if (eventDelegates.ContainsKey (EventTypes.queue_updated_and_ready))
			{
				eventDelegates[EventTypes.queue_updated_and_ready]?.Invoke ();
			}
		}

		public Queue GetQueue (string queueName)
		{
			Queue returnQueue = null;
			QueuesMap.TryGetValue (queueName, out returnQueue);
			return returnQueue;
		}
	}
}
