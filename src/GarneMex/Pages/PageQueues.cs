using System;
using System.Collections.Generic;
using GarneMex.Queues;

namespace GarneMex.Pages
{
	/// <summary>
	/// Common class for Queues platform implementation
	/// </summary>
	public abstract class PageQueues
	{
		/// <summary>
		/// Platform specific static function implementations
		/// </summary>
		public abstract void InitAbstract();
		public abstract void ShowUIElementsWithRights();
		protected abstract void ChangeQueueStatus(Queue queue);
		protected abstract void UpdateThePopup(Queue queue);
		protected abstract void UpdateCallsInPopup(Queue queue);
		protected abstract void SetThePopup(Queue queue);
		protected abstract void AddQueueAbstract(Queue queue);
		protected abstract void ClearAllQueuesAbstract();
		protected abstract void DrawAllQueuesAbstract();
		protected abstract void UpdateQueueAllButtonsAbstract(bool loginAll, bool logoutfromall, bool pauseAll, bool resumeAll);
		protected abstract void SetTheQueueAddMemberPopup(Queue queue);


		/// <summary>
		/// Init
		/// </summary>
		public void Init()
		{
			// Each call to Init adds another subscription.
			ProgramManager.CallHandler.WebCallEvent += ActiveCallsUpdated;

			// do ui
			InitAbstract();
		}

		/// <summary>
		/// Clear queue list
		/// </summary>
		public void ClearQueues()
		{
			ProgramManager.MainHandler.Run(() =>
			{
				// abstract
				ClearAllQueuesAbstract();
			});
		}

		/// <summary>
		/// Show queue all-buttons correct
		/// </summary>
		public void ShowQueueAllButtons()
		{
			// Each flag means no queue has that status. For queues [Online, Paused],
			// queueIsOffline is false, queueIsOnline is true and queueIsPaused is false, which
			// leads to the else branch with logout, pause and resume enabled.
			bool queueIsOffline = true;
			bool queueIsOnline = true;
			bool queueIsPaused = true;
			
			foreach (Queue queue in ProgramManager.QueueHandler.Queues)
			{
				QueueStatus queueStatus = queue.GetQueueStatus();

				// offline
				if (queueStatus == QueueStatus.Offline)
				{
					queueIsOnline = false;
				}

				// online
				if (queueStatus == QueueStatus.Online)
				{
					queueIsOffline = false;
				}

				// paused
				if (queueStatus == QueueStatus.Paused)
				{
					queueIsPaused = false;
				}
			}

			bool loginAll = false;
			bool logoutfromall = false;
			bool pauseAll = false;
			bool resumeAll = false;
			
			// online and not paused
			if (queueIsOnline && queueIsPaused)
			{
				logoutfromall = true;
				pauseAll = true;
			}
			// offline and not paused
			else if (queueIsOffline && queueIsPaused)
			{
				loginAll = true;
			}
			// neither online nor offline
			else if (queueIsOnline && queueIsOffline)
			{
				resumeAll = true;
				logoutfromall = true;
			}
			else
			{
				loginAll = true;
				logoutfromall = true;
				pauseAll = true;
				resumeAll = true;

				if (queueIsPaused)
				{
					resumeAll = false;
				}

				if (queueIsOffline)
				{
					pauseAll = false;
				}
				if (queueIsOffline && queueIsPaused)
				{
					logoutfromall = false;
				}
				if (queueIsOnline)
				{
					loginAll = false;
				}

			}

			// The flags are worked out on the caller's thread, and only the button update goes to
			// MainHandler.
			ProgramManager.MainHandler.Run(delegate () {
				UpdateQueueAllButtonsAbstract(loginAll, logoutfromall, pauseAll, resumeAll);
				});
		}

		/// <summary>
		/// Updates queue popup if the queue is shown, else, ignores
		/// </summary>
		/// <param name="queue"></param>
		public void RepopulateQueuePopupIfNeeded(Queue queue)
		{
			// The popup then holds this queue instance in place of the earlier one.
			if (IsQueueInPopup(queue.ID))
			{
				Console.WriteLine("IsQueueInPopup");
				UpdateQueuePopup(queue);
			}
		}

		/// <summary>
		/// Add queue to queue list
		/// </summary>
		/// <param name="queue"></param>
		public void AddQueue(Queue queue)
		{
			ProgramManager.MainHandler.Run(() =>
			{
				// abstract
				AddQueueAbstract(queue);
			});
		}

		/// <summary>
		/// Call queue button was pressed, call number
		/// </summary>
		public void CallQueueButton()
		{
			// Requires a queue to be shown in the popup, since queueInPopup is dereferenced
			// without a check.
			ProgramManager.CallHandler.CallNumber(ProgramManager.QueueHandler.queueInPopup.Extension);
		}

		/// <summary>
		/// Change queue status; pressed login/pause/resume/logout
		/// </summary>
		public void QueueStatusButton()
		{
			ChangeQueueStatus(ProgramManager.QueueHandler.queueInPopup);
		}

		/// <summary>
		/// Status has changed
		/// </summary>
		/// <param name="queue"></param>
		/// <param name="qs"></param>
		public void HandleQueueStatusChanged(Queue queue, QueueStatus qs, int which, string extension = null)
		{
			try
			{
				// specific extension selected
				string ext = extension ?? ProgramManager.Extension;

				// ring queue
				if (which == 0)
				{
					// When which is 0 the action toggles by current status: Offline logs in,
					// Online pauses, Paused unpauses. When which is 1 it logs out. Any other value
					// does nothing.
					ProgramManager.MainHandler.HideLoadingBar(false, false);
					
					// login
					if (qs == QueueStatus.Offline)
					{
						// These calls are asynchronous. Their results arrive through the
						// QueueHandler completion callbacks.
						ProgramManager.WebService.Beginlogin_to_queue(queue.ID, ext, ProgramManager.QueueHandler.login_to_queueCompleted, null);

					}

					// pause
					if (qs == QueueStatus.Online)
					{
						ProgramManager.WebService.Beginpause_in_queue(queue.ID, ext, false, ProgramManager.QueueHandler.pause_in_queueCompleted, null);
					}

					// unpause
					if (qs == QueueStatus.Paused)
					{
						ProgramManager.WebService.Beginunpause_in_queue(queue.ID, ext, false, ProgramManager.QueueHandler.unpause_in_queueCompleted, null);
					}
				}

				// logout
				else if (which == 1)
				{
					ProgramManager.MainHandler.HideLoadingBar(false, false);
					ProgramManager.WebService.Beginlogout_from_queue(queue.ID, ext, ProgramManager.QueueHandler.logout_from_queueCompleted, null);
				}

			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("HandleQueueStatusChanged", ex);
			}
		}

		/// <summary>
		/// Status of all queues has changed
		/// </summary>
		/// <param name="which"></param>
		public void HandleQueueAllStatusChanged(int which)
		{
		}

		/// <summary>
		/// Check if a queue is shown in popup
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public virtual bool IsQueueInPopup(string id)
		{
			// Queues are matched by ID, not by reference.
			return ProgramManager.QueueHandler.queueInPopup != null && ProgramManager.QueueHandler.queueInPopup.ID == id;
		}

		/// <summary>
		/// Callback from CallHandler
		/// </summary>
		/// <param name="call"></param>
		public void ActiveCallsUpdated(Calls.WebCall call)
		{
			// not needed
			if (call == null || ProgramManager.QueueHandler.queueInPopup == null)
			{
				// Calls matter only while a queue popup is open.
				return;
			}

			// is outgoing or incoming call from selected queue
			if (call.OtherNumber == ProgramManager.QueueHandler.queueInPopup.Extension ||
				call.Number == ProgramManager.QueueHandler.queueInPopup.Extension)
			{
				// Either end of the call matching the queue extension counts.
				UpdateCallsInPopup(ProgramManager.QueueHandler.queueInPopup);
			}
		}

		/// <summary>
		/// Update queue popup
		/// </summary>
		/// <param name="queue"></param>
		public void UpdateQueuePopup(Queue queue)
		{
			// set
			ProgramManager.QueueHandler.queueInPopup = queue;

			// update
			UpdateThePopup(queue);
		}
		/// <summary>
		/// Sets the Popup with the queue
		/// </summary>
		/// <param name="queue"></param>
		public void SetQueuePopup(Queue queue)
		{
			// Init runs before the update, and the update also stores the queue as queueInPopup. A
			// null queue only logs and leaves the popup as it was.
			if (queue != null)
			{
				// init
				SetThePopup(queue);

				// update
				UpdateQueuePopup(queue);
			}
			else
			{
				Console.WriteLine("WARNING: Missing Queue object in SetQueuePopup function");
			}

			Console.WriteLine("SetQueuePopup called");
		}		
		
		/// <summary>
		/// Sets the Add queue member Popup 
		/// </summary>
		/// <param name="queue"></param>
		public void SetQueueAddMemberPopup(Queue queue)
		{
			if (queue != null)
			{
				// init
				SetTheQueueAddMemberPopup(queue);
			} else
			{
				Console.WriteLine("WARNING: Missing Queue object in SetQueueAddMemberPopup function");
			}
		}
	}
}
