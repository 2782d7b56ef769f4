using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GarneMex.Contacts
{
	/**
	 * Lookup a contact by number and then pass to contact to callback.
	 * Cancellable.
	 */
	public class ContactRequest
	{
		LookupContact lookup;
		PhoneContactRequestCallback callback;
		/// <summary>
		/// One worker thread serves every request in the process, which is why RunThread refuses to
		/// start a second one.
		/// </summary>
		static Thread thread;

		bool active = true;

		public ContactRequest(LookupContact lookup, PhoneContactRequestCallback callback)
		{
			this.lookup = lookup;
			this.callback = callback;
		}

		/// <summary>
		/// Lookup and fulfill contact request.
		/// </summary>
		/// <returns>True if lookups were performed and callback invoked, false if cancelled before most lookups could be performed.</returns>
		public bool PerformLookupAndCallback()
		{
			// early bail out
			if (!IsActive())
			{
				// A request cancelled before it is dequeued does no lookup and never invokes its
				// callback.
				return false;
			}

			// may throw
			try
			{
				PhoneContact contact = lookup();
				callback(contact);
			}
			catch (Exception e)
			{
				// Failures in the lookup or the callback are reported and swallowed, so the result
				// is still true.
				ProgramManager.ReportException("PerformLookupAndCallback", e);
			}

			return true;
		}

		/// <summary>
		/// Check if request is active.
		/// </summary>
		/// <returns>Whether this contact request is active.</returns>
		public bool IsActive()
		{
			return active;
		}

		/// <summary>
		/// Cancel a contact request.
		/// </summary>
		public void Cancel()
		{
			// This only stops a request that has not started yet. A lookup already running still
			// delivers its callback.
			active = false;
		}

		/// <summary>
		/// Create an object representing being able to cancel the contact request
		/// that can be passed to clients.
		/// </summary>
		/// <returns>Contact request cancellation object</returns>
		public CancelPhoneContactRequest GetCancelContactRequestObject()
		{
			return new CancelPhoneContactRequest(() => {
				Cancel();
			});
		}

		public static void RunThread(BlockingCollection<ContactRequest> queue)
		{
			try
			{
				// This exception is caught and reported below, so a repeat call leaves the running
				// worker untouched.
				if(thread != null)
				{
					throw new Exception("ContactRequest.RunThread has already been invoked");
				}

				thread = new Thread(delegate() {
					try
					{
						// Requests queued before contacts are ready pile up here and are served
						// once the trigger fires.
						ContactRequestReady.AwaitEvent();

						while(true)
						{
							// Take blocks while the queue is empty. Any exception that escapes
							// ends the worker for good, because the static field stays set.
							ContactRequest request = queue.Take();

							Console.WriteLine("ContactRequest.RunThread request " + request);

							if(request.IsActive())
							{
								request.PerformLookupAndCallback();
							}
						}
					}
					catch(Exception e)
					{
						ProgramManager.ReportException("ContactRequest -> RunThread Inner thread", e);
					}
				});

				thread.Start();
			}
			catch(Exception e)
			{
				ProgramManager.ReportException("ContactRequest -> RunThread", e);
			}
		}
	}

	/**
	 * Controls whether phone contacts have been parsed and are ready to be read.
	 */
	public static class ContactRequestReady
	{
		public static readonly object LockObject = new object();
		static bool phoneContactsReady = false;

		public delegate void PhoneContactsReadyEvent();
		private static event PhoneContactsReadyEvent PhoneContactsReadyEvents;

		/// <summary>
		/// Set trigger state to true and pulse all waiting threads
		/// </summary>
		public static void TriggerEvent()
		{
			lock(LockObject)
			{
				// Triggering is one-shot, so each registered listener runs at most once.
				if(IsTriggered())
				{
					return;
				}

				phoneContactsReady = true;

				// Listeners run under the lock before any waiter wakes.
				PhoneContactsReadyEvents?.Invoke();

				Monitor.PulseAll(LockObject);
			}
		}

		/// <summary>
		/// Check whether event has been triggered.
		/// </summary>
		/// <returns>Whether the event has been triggered</returns>
		public static bool IsTriggered()
		{
			return phoneContactsReady;
		}

		/// <summary>
		/// Register a callback that will be invoked when the contact request queue is ready to be awaited.
		/// </summary>
		/// <param name="listener">Event callback</param>
		public static void RegisterEventCallback(PhoneContactsReadyEvent listener)
		{
			lock(LockObject)
			{
				if(IsTriggered())
				{
					// Holding the lock here means a listener is either queued before the trigger
					// or called now, so it is never missed.
					listener();
				}
				else
				{
					PhoneContactsReadyEvents += listener;
				}
			}
		}

		/// <summary>
		/// Block until the event is triggered, in which case this will immediately return.
		/// </summary>
		public static void AwaitEvent()
		{
			lock(LockObject)
			{
				while(!IsTriggered())
				{
					// The loop re-checks the flag after each wakeup, and Wait releases the lock
					// while blocked.
					Monitor.Wait(LockObject);
				}
			}
		}
	}
}
