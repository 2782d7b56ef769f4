/*
 * Drives the Android side of the messages page. InitAbstract creates three list views
 * (conversations, messages, recipients) with their adapters and attaches them to layouts in the
 * main activity, and the other overrides feed those adapters. The add methods update the inherited
 * messageMap right away, keyed by message Id, then hand the matching adapter change to
 * MainHandler.Run, so duplicates are rejected before any view is touched. Overscrolling the
 * message list loads older messages for the current conversation on the thread handler. The
 * InitAbstract delegate must run before the other methods use the adapters or messagelist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using solvelor.PeldaTro;
using PeldaTro.CustomViews;
using GarneMex;
using Messages = GarneMex.Messages;
using Contacts = GarneMex.Contacts;

namespace PeldaTro.Pages
{
    public class MyPageMessages : GarneMex.Pages.PageMessages
    {
        Main MainActivity;

        public ConversationAdapter ConversationListAdapter;
        public MessageAdapter MessageListAdapter;
        public CheckBoxAdapter RecipientListAdapter;

        ListView recipientlist;
        ListViewOverScroll messagelist;
        /// <summary>
        /// Allows one older-messages load per overscroll gesture. It is cleared when a load is
        /// triggered and set again when the list reports a reset.
        /// </summary>
        bool overscrolledReset = true;

        /// <summary>
        /// Built on first use and reused afterwards with new values.
        /// </summary>
        Screens.MessagesPopup messagePopup;

        public MyPageMessages(Main mainActivity)
        {
            MainActivity = mainActivity;
        }
        public override void InitAbstract()
        {
            ProgramManager.MainHandler.Run(delegate {
                ListView convlist = new ListView(MainActivity);
                ConversationListAdapter = new ConversationAdapter(MainActivity);
                MainActivity.FindViewById<LinearLayout>(Resource.Id.PageMessages_ContactChats).AddView(convlist);
                convlist.SetFadingEdgeLength(0);
                convlist.DividerHeight = 0;
                convlist.Adapter = ConversationListAdapter;
                      
                messagelist = new ListViewOverScroll(MainActivity);
                MessageListAdapter = new MessageAdapter(MainActivity);
                MainActivity.FindViewById<LinearLayout>(Resource.Id.PageMessages_VerticalLayout_Messages).AddView(messagelist);
                messagelist.SetFadingEdgeLength(0);
                messagelist.DividerHeight = 0;
                messagelist.Adapter = MessageListAdapter;

                // Every overscroll event is logged, and a reset event re-enables loading before
                // the load check runs.
                messagelist.OverscrolledEvent += (int overscrolledBy, bool isTouch, bool reset) =>
                {
                    Console.WriteLine("overscrolledBy " + overscrolledBy + ", isTouch " +  isTouch + ", reset " + reset);
                    if (reset)
                    {
                        overscrolledReset = true;
                    }
                    // A load needs a touch overscroll below -30 and a full page of messages. With
                    // MessageReqLimit 50, a conversation holding 49 messages never requests more.
                    if (overscrolledReset && isTouch && overscrolledBy < -30 && this.messageMap.Count >= ProgramManager.MessageHandler.MessageReqLimit)
                    {
                        overscrolledReset = false;
                        if (!messageOverscrollSwitch)
                        {
                            this.messageOverscrollSwitch = true;
                        }
                        Messages.Conversation conv = null;
                        // If CurrentConversation is not in ConversationMap, nothing is queued and
                        // overscrolledReset stays false until the next reset.
                        if (ProgramManager.MessageHandler.ConversationMap.TryGetValue(ProgramManager.PageMessages.CurrentConversation, out conv))
                        {
                            // GetOldMessagesFromServer runs through ThreadHandler.QueueAction, and
                            // messageOverscrollSwitch returns to false once that call returns.
                            ProgramManager.ThreadHandler.QueueAction(new Action(() =>
                            {
                                ProgramManager.PageMessages.GetOldMessagesFromServer(conv);
                                this.messageOverscrollSwitch = false;
                            }));
                        } 
                    }
                };

                recipientlist = new ListView(MainActivity);
                RecipientListAdapter = new CheckBoxAdapter(MainActivity);
                recipientlist.SetFadingEdgeLength(0);
                recipientlist.DividerHeight = 0;
                recipientlist.Adapter = RecipientListAdapter;
                MainActivity.FindViewById<LinearLayout>(Resource.Id.PageMessages_Recipients).AddView(recipientlist);


            });
        }
        public override void AddConversationAbstract(Messages.Conversation conv)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                this.ConversationListAdapter.AddItem(conv);
            });
        }
        /// <summary>
        /// Returns early for an unknown uniqueId; otherwise the adapter removal uses the stored
        /// conversation's UniqueId.
        /// </summary>
        public override void RemoveConversationAbstract(string uniqueId)
        {
            Console.WriteLine("RemoveConversationAbstract");
            Messages.Conversation c = null;
            if (!ProgramManager.MessageHandler.ConversationMap.TryGetValue(uniqueId, out c)) return; // make sure conversation exists

            ProgramManager.MainHandler.Run(delegate
            {
                this.ConversationListAdapter.RemoveItem(c.UniqueId);
            });
        }
        /// <summary>
        /// Duplicate Ids are ignored. The map is updated at once, while the adapter add is handed
        /// to MainHandler.Run.
        /// </summary>
        public override void AppendMessageAbstract(Messages.Message mess)
        {
            if (!this.messageMap.ContainsKey(mess.Id))
            {
                this.messageMap.Add(mess.Id, mess);

                ProgramManager.MainHandler.Run(delegate
                {
                    this.MessageListAdapter.AddItem(mess);
                });
            }
        }
        /// <summary>
        /// Same duplicate check as the append, but the row is placed at the given adapter index.
        /// </summary>
        public override void InsertMessageAbstract(int index, Messages.Message mess)
        {
            if (!this.messageMap.ContainsKey(mess.Id))
            {
                this.messageMap.Add(mess.Id, mess);
                ProgramManager.MainHandler.Run(delegate
                {
                    this.MessageListAdapter.AddItem(mess, index);
                });
            }
        }

        /// <summary>
        /// Same duplicate check, with the row placed at adapter index 0.
        /// </summary>
        public override void PrependMessageAbstract(Messages.Message mess)
        {
            if (!this.messageMap.ContainsKey(mess.Id))
            {
                this.messageMap.Add(mess.Id, mess);
                ProgramManager.MainHandler.Run(delegate
                {
                    this.MessageListAdapter.AddItem(mess, 0);
                });
            }
        }

        /// <summary>
        /// Unlike the add methods, the map check, the adapter removal and the map removal all
        /// happen inside the MainHandler.Run delegate; an unknown id does nothing.
        /// </summary>
        public override void RemoveMessageAbstract(int message_id)
        {
            Console.WriteLine("RemoveMessageAbstract");
            ProgramManager.MainHandler.Run(delegate
            {
                if (messageMap.ContainsKey(message_id))
                {
                    MessageAdapter adapter = MessageListAdapter;
                    adapter.RemoveItem(messageMap[message_id]);
                    messageMap.Remove(message_id);
                }
                
            });
        }
        /// <summary>
        /// Scans the adapter items from the start and returns the Id of the first entry whose exact
        /// runtime type is Message, skipping other row types. Returns an empty string when there is
        /// none.
        /// </summary>
        public override String GetFirstMessageId()
        {
            foreach(object o in MessageListAdapter.items)
            {
                if (o.GetType() == typeof(Messages.Message))
                {
                    return ((Messages.Message ) o).Id.ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// Same as GetFirstMessageId, but it scans backwards from Count - 1 to find the last
        /// Message row.
        /// </summary>
        public override String GetLastMessageId()
        {
            for (int index = MessageListAdapter.Count - 1; index >= 0; index--)
            {
                object o = MessageListAdapter.items[index];
                if (o.GetType() == typeof(Messages.Message))
                {
                    return ((Messages.Message)o).Id.ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// Clears the adapter and the map together inside one delegate, so the duplicate check
        /// starts empty again.
        /// </summary>
        public override void ClearMessagesAbstract()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                this.MessageListAdapter.ClearItems();
                this.messageMap.Clear();
            });
        }
        /// <summary>
        /// The list is sorted in place with SortConversations, then invalidated so every row is
        /// redrawn in the new order.
        /// </summary>
        protected override void OrderConversationsAbstract()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ConversationListAdapter.items.Sort(new Messages.SortConversations());   // after the rows AddConversationAbstract posted
                this.ConversationListAdapter.NotifyDataSetInvalidated();            
            });
        }
        /// <summary>
        /// toName is passed for both name parameters. Each call pushes the popup screen, whether it
        /// was just created or reused.
        /// </summary>
        public override void SetMessagesPopupAbstract(string toName, string otherPart, bool isSms)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                if (messagePopup == null)
                {
                    LinearLayout popupHolder = MainActivity.FindViewById<LinearLayout>(Resource.Id.messagesPopupHolder);
                    messagePopup = new Screens.MessagesPopup(MainActivity, popupHolder, toName, toName, otherPart, isSms);
                    messagePopup.ShowMyStatusButton = false;
                }
                else
                {
                    messagePopup.SetValues(toName, toName, otherPart, isSms);
                }
                MainActivity.NavigationController.PushScreen(messagePopup, true, true);
            });
        }
        public override void ClearRecipientList()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                this.RecipientListAdapter.ClearItems();
            });
        }
        /// <summary>
        /// When sms is true, the numbers from GetSmsNumbers are listed in their given order,
        /// labelled with each contact's name and an empty type. When false, user contacts are
        /// listed by extension with type "extension", sorted by Contact's own ordering on a ToList
        /// copy so UserContacts is not reordered. Every item starts unchecked, and the list is not
        /// cleared first.
        /// </summary>
        public override void RepopulateRecipientList(bool sms)
        {
            if (sms)
            {
                List<Messages.SmsNumber> smsNumbers = ProgramManager.MessageHandler.GetSmsNumbers();
                ProgramManager.MainHandler.Run(delegate
                {
                    foreach (Messages.SmsNumber number in smsNumbers)
                    {
                        this.RecipientListAdapter.AddItem(new CheckableObject(number.Number, "", number.Contact.Name, false, number.Contact));
                    }
                   
                });
            }
            else
            {
                List<Contacts.Contact> copy = ProgramManager.ContactHandler.UserContacts.ToList();
                copy.Sort();
                ProgramManager.MainHandler.Run(delegate
                {
                    foreach (Contacts.Contact contact in copy)
                    {
                        this.RecipientListAdapter.AddItem(new CheckableObject(contact.Extension, "extension", contact.Name, false, contact));
                    }
                });
            }
        }
        /// <summary>
        /// Moves the selection down by countAdded rows: position 3 with 20 rows added becomes 23.
        /// With nothing selected, SelectedItemPosition is -1, so 20 added gives 19.
        /// </summary>
        public override void MoveToOrigMessageAbstract(int countAdded)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                messagelist.SetSelection(messagelist.SelectedItemPosition + countAdded);
            });
        }
        /// <summary>
        /// Because lastPos must be above 0, an empty list or a single-item list is left as is.
        /// </summary>
        public override void MoveToLastMessageAbstract()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                var lastPos = MessageListAdapter.Count - 1;
                if (lastPos > 0)
                {
                    messagelist.SetSelection(lastPos);
                }
            });
        }

    }
    
}
