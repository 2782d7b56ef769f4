/*
 * Passes updates about queue members who are not logged on to the queue page's add-member popup.
 */
using GarneMex;
using GarneMex.Queues;
using PeldaTro.Pages;

namespace PeldaTro.Handlers
{
	public class MyQueueHandler : QueueHandler
	{
		////////////////////// QUEUE EXTENSIONS /////////////////////
		public override void InitAbstract()
		{
		}

		////// NOT LOGGED ON MEMBER /////////
		public override void UpdateNotLoggedonQueueMembers(string[] contactIDs)
		{
			// The cast throws an InvalidCastException if PageQueues is not a MyPageQueues.
			MyPageQueues mpq = (MyPageQueues)ProgramManager.PageQueues;
			mpq.UpdateTheQueueAddMemberPopup(contactIDs);
		}
	}
}
