/*
 * Provides the base for the messaging page, where subclasses draw conversations and messages.
 * Messages are fetched with the web service get_messages call. Each request carries a
 * MessagesCompletedArgs holding a delegate that reloads messages from the local database, but only
 * if the same conversation is still open when it runs. SendMessage passes an Action as the async
 * state; when it runs, it fetches newer messages for the open conversation.
 */
using System;
using System.Json;
using GarneMex.Messages;
using System.Collections.Generic;

namespace GarneMex.Pages
{
    public abstract class PageMessages
    {
        /// <summary>
        /// Holds the UniqueId of the open conversation. SendMessage compares it with otherpart +
        /// "_sms" or "_chat".
        /// </summary>
        public string CurrentConversation = "";
        /// <summary>
        /// A guard that makes a second fetch call return early. It is set before the Begin call and
        /// cleared as soon as that call returns, not when the reply arrives.
        /// </summary>
        public bool loadingMessages = false;
        public bool messageOverscrollSwitch = false;
        public Dictionary<int, Message> messageMap = new Dictionary<int, Message>();

        public abstract void InitAbstract();
        public void Init()
        {
            InitAbstract();
        }

        /// <summary>
        /// MessagePopupEvent raises this with a null argument.
        /// </summary>
        public event InvalidateDelegate InvalidateMessagePopupEvent;
        //Conversation contacts (be in UI)
        public abstract void AddConversationAbstract(Conversation conv);
        public abstract void RemoveConversationAbstract(string uniqueId);

        //Message contacts (be in UI)
        public abstract void AppendMessageAbstract(Message mess);
        public abstract void PrependMessageAbstract(Message mess);
        public abstract void InsertMessageAbstract(int index, Message mess);
        public abstract void RemoveMessageAbstract(int message_id);
        public abstract void ClearMessagesAbstract();

        public void SetMessagesPopup(string toName, string otherPart, bool isSms)
        {
            SetMessagesPopupAbstract(toName, otherPart, isSms);
        }
        public abstract void SetMessagesPopupAbstract(string toName, string otherPart, bool isSms);

        public abstract string GetLastMessageId();
        public abstract string GetFirstMessageId();

        /// <summary>
        /// The server request passes "" for both message-id arguments. When useLast is true, the
        /// later database reload starts from the last message id shown on the page; otherwise it
        /// also uses "". The completion args get MessageReqLimit, whereas GetOldMessagesFromServer
        /// passes -1.
        /// </summary>
        public void GetNewMessagesFromServer(Conversation conv, bool useLast)
        {
            if(loadingMessages)
            {
                return;
            }
            loadingMessages = true;
            string last = useLast ? GetLastMessageId() : "";
            MessagesCompletedArgs comArgs = new MessagesCompletedArgs(
                        delegate
                        {
                            // The conversation may have changed while the request was in flight,
                            // so the reload runs only if conv is still the open one.
                            if(CurrentConversation == conv.UniqueId)
                            {
                                ProgramManager.MessageHandler.LoadMessagesFromDB(
                                    conv,
                                    last,
                                    "",
                                    ProgramManager.MessageHandler.MessageReqLimit
                                );
                            }
                        },
                        ProgramManager.MessageHandler.MessageReqLimit
                    );
            Console.WriteLine("conv.OtherPart: " + conv.OtherPart + ", last: ");

            ProgramManager.MainHandler.HideLoadingBar();

            ProgramManager.WebService.Beginget_messages(
                        conv.OtherPart,
                        "",
                        conv.IsSms,
                        "",
                        ProgramManager.MessageHandler.MessageReqLimit,
                        new AsyncCallback(ProgramManager.MessageHandler.get_messagesCompleted),
                        comArgs
                    );
            loadingMessages = false;
        }

        /// <summary>
        /// Null or empty text sends nothing. The conversation id is built from the recipient and
        /// the channel; for example, "101" over chat gives "101_chat".
        /// </summary>
        public void SendMessage(string otherpart, bool isSms, string text)
        {
            if(string.IsNullOrEmpty(text))
            {
                return;
            }
            // Runs only if that conversation is still open and still known to MessageHandler, and
            // then fetches messages newer than the last one shown.
            Action gotResponce = delegate
            {
                string conv_id = otherpart + (isSms ? "_sms" : "_chat");
                if(ProgramManager.PageMessages.CurrentConversation == conv_id)
                {
                    Conversation conv = ProgramManager.MessageHandler.ConversationExists(conv_id);
                    if(conv == null)
                    {
                        return;
                    }
                    GetNewMessagesFromServer(conv, true);
                }
            };
            ProgramManager.MainHandler.HideLoadingBar();
            if (isSms)
            {
                ProgramManager.WebService.Beginsend_sms(
                        text,
                        otherpart,
                        new AsyncCallback(ProgramManager.MessageHandler.send_smsCompleted),
                        gotResponce
                    );
            }
            else
            {
                ProgramManager.WebService.Beginsend_chat(
                        text,
                        otherpart,
                        new AsyncCallback(ProgramManager.MessageHandler.send_chatCompleted),
                        gotResponce
                    );
            }
        }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public void MessagePopupEvent()
        {
            if (InvalidateMessagePopupEvent != null)
            {
                InvalidateMessagePopupEvent(null);
            }
        }

        //Commands
        public abstract void ClearRecipientList();
        public abstract void RepopulateRecipientList(bool sms);

        public void OrderConversations()
        {
            OrderConversationsAbstract();
        }
        protected abstract void OrderConversationsAbstract();

        /// <summary>
        /// Loads older messages from the database at once, using the first message id on the page,
        /// then asks the server for messages before that id. The completion delegate repeats the
        /// same database load if the conversation is still open. The first id is read once, so both
        /// loads use the same id.
        /// </summary>
        public void GetOldMessagesFromServer(Conversation conv)
        {
            if (loadingMessages)
            {
                return;
            }
            Console.WriteLine("GetOldMessagesFromServer");
            loadingMessages = true;
            string first = GetFirstMessageId();
            if (CurrentConversation == conv.UniqueId)
            {
                ProgramManager.MessageHandler.LoadMessagesFromDB(
                    conv,
                    "",
                    first,
                    ProgramManager.MessageHandler.MessageReqLimit
                );
            }
            MessagesCompletedArgs comArgs = new MessagesCompletedArgs(
                    delegate
                    {
                        if (CurrentConversation == conv.UniqueId)
                        {
                            ProgramManager.MessageHandler.LoadMessagesFromDB(
                                conv,
                                "",
                                first,
                                ProgramManager.MessageHandler.MessageReqLimit
                            );
                        }
                    },
                    -1
                );
            ProgramManager.MainHandler.HideLoadingBar();

            ProgramManager.WebService.Beginget_messages(
                    conv.OtherPart,
                    "",
                    conv.IsSms,
                    first,
                    ProgramManager.MessageHandler.MessageReqLimit,
                    new AsyncCallback(ProgramManager.MessageHandler.get_messagesCompleted),
                    comArgs
                );
            loadingMessages = false;
        }

        public abstract void MoveToLastMessageAbstract();
        public abstract void MoveToOrigMessageAbstract(int countAdded);
    }
}
