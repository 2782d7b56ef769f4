/*
 * Message screen that either continues an SMS or chat conversation with one other party or
 * composes a new message to recipients checked in a list. The other party id plus an _sms or _chat
 * suffix forms the conversation key, used both for lookup and as the messages page's current
 * conversation. Update chooses which layout is visible and reruns whenever the messages page
 * raises its invalidate event. OnScreenWillAppear and OnScreenWillDisappear must stay paired,
 * since they add and remove the send, text change and invalidate handlers on each showing.
 */
using System;
using System.Collections.Generic;
using System.Json;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Net;

using PeldaTro.CustomViews;
using PeldaTro.Handlers;

using GarneMex;
using GarneMex.Messages;

using PeldaTro.CustomViews.Implementations;
using PeldaTro.Pages;

using solvelor.PeldaTro;

namespace PeldaTro.Screens
{
    public class MessagesPopup : ScreenSolvelor {
        private string _toName;
        private string _otherPart;
        private bool _isSms;
        private Android.Widget.TextView toText;
        private Conversation _conv = null;
        private Android.Widget.EditText WriteMessageField;
        private Android.Widget.LinearLayout SendMessageBtn;
        private Android.Widget.ImageView SendMessageIcon;

        /// <summary>
        /// Views are found through the activity, so the layout holding these ids must already be
        /// inflated. The send icon starts disabled until the text change handler sees text.
        /// </summary>
        public MessagesPopup (solvelor.PeldaTro.Main activity, View rootView, string title, string toName, string otherPart, bool isSms) : base (activity, rootView, title) {
            toText = Activity.FindViewById<Android.Widget.TextView> (Resource.Id.messageToText);
            WriteMessageField = activity.FindViewById<Android.Widget.EditText> (Resource.Id.writeMessageField);
            SendMessageBtn = activity.FindViewById<Android.Widget.LinearLayout> (Resource.Id.sendMessageButton);
            SendMessageIcon = activity.FindViewById<Android.Widget.ImageView> (Resource.Id.sendMessageIcon);
            SendMessageIcon.SetBackgroundResource(Resource.Drawable.sendicondisabled);

            _toName = toName;
            _otherPart = otherPart;
            _isSms = isSms;

            Update (true);
        }

        /// <summary>
        /// Lets the same popup switch to another party or channel and rebuilds the view exactly as
        /// the constructor does.
        /// </summary>
        public void SetValues(string title, string toName, string otherPart, bool isSms) {
            _toName = toName;
            _otherPart = otherPart;
            _isSms = isSms;
            Update (true);
        }
            
        /// <summary>
        /// Empty text sends nothing. With no other party, the message goes to each checked
        /// recipient and the screen navigates back afterwards. With an other party, it goes to that
        /// party alone and the screen stays open.
        /// </summary>
        private void onClickSend(object sender, EventArgs args) {
            if (string.IsNullOrEmpty (WriteMessageField.Text)) {
                return;
            }

            if (string.IsNullOrEmpty (_otherPart)) {
                // Text and channel are copied here, before resetKeyBoard clears the field.
                string messageText = WriteMessageField.Text;
                bool isSms = _isSms;
                MyPageMessages messagePage = (MyPageMessages)ProgramManager.PageMessages;
                List<CheckableObject> otherPartsChecked = messagePage.RecipientListAdapter.GetCheckedObjects ();

                MyJsonList otherParts = new MyJsonList ();
                // For chat, only recipients whose Type is extension are kept; for SMS, every
                // checked recipient is kept. For example, one checked extension and one checked
                // phone entry give one id for chat and two for SMS.
                foreach (CheckableObject checkableObject in otherPartsChecked) {
                    if (!isSms && checkableObject.Type == "extension") {
                        otherParts.Add(checkableObject.Id);
                    } else if (isSms) {
                        otherParts.Add(checkableObject.Id);
                    }
                }

                ProgramManager.PageMessages.SendMessage (otherParts.ToString(), isSms, messageText);
            } else {
                MyJsonList otherParts = new MyJsonList ();
                otherParts.Add (_otherPart);
                // The field is read inside this call, before resetKeyBoard below empties it.
                ProgramManager.PageMessages.SendMessage (otherParts.ToString(), _isSms, WriteMessageField.Text);
            }
            resetKeyBoard ();
            if (string.IsNullOrEmpty (_otherPart)) {
                ((Main)Activity).NavigationController.GoBack (true);
            }
        }

        /// <summary>
        /// Clears the field, drops its focus and hides the soft keyboard for its window.
        /// </summary>
        void resetKeyBoard()
        { 
            WriteMessageField.Text = "";
            WriteMessageField.ClearFocus ();
            var inputMethodManager = (Android.Views.InputMethods.InputMethodManager)((Main)this.Activity).GetSystemService (Context.InputMethodService);
            inputMethodManager.HideSoftInputFromWindow (WriteMessageField.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
        }

        void onEditorAction(object sender, Android.Widget.TextView.EditorActionEventArgs e) {
            var actionId = e.ActionId;
        }

        /// <summary>
        /// Switches the send icon between its enabled and disabled images as the field becomes
        /// non-empty or empty.
        /// </summary>
        void onAfterTextChanged(object sender, System.EventArgs e) {
            if (WriteMessageField.Text == "") {
                SendMessageIcon.SetBackgroundResource(Resource.Drawable.sendicondisabled);
            }
            else {
                SendMessageIcon.SetBackgroundResource(Resource.Drawable.sendicon);
            }
        }
            
        /// <summary>
        /// Handler for the messages page invalidate event. Update changes views, so it is posted
        /// through MainHandler.Run instead of being called directly.
        /// </summary>
        void Invalidate(EventArgs e) {
            ProgramManager.MainHandler.Run(() => {
                Update(false);
            });
        }

        /// <summary>
        /// Example: otherPart 201 with isSms false looks up 201_chat. With init false, an existing
        /// conversation also pulls new messages from the server. init true skips that, and
        /// OnScreenWillAppear performs its own fetch.
        /// </summary>
        public void Update(bool init) {
            string otherPartCheck = _otherPart + (_isSms ? "_sms" : "_chat");

            Conversation conv = ProgramManager.MessageHandler.ConversationExists(otherPartCheck);

            if (!init && conv != null) {
                ProgramManager.PageMessages.GetNewMessagesFromServer (conv, false);
            }

            ProgramManager.PageMessages.ClearRecipientList ();

            _conv = conv;

            toText.Text = (Activity.Resources.GetString(Resource.String.messageToText) + ": " + _toName);

            // With no conversation yet, a new-message title and the to line are shown. An empty
            // other party then shows the recipient picker and refills it on the thread handler;
            // otherwise the message container is shown.
            if (conv == null) {
                Title = Activity.Resources.GetString (_isSms ? Resource.String.MessageTitleSMSNew : Resource.String.MessageTitleChatNew);
                toText.Visibility = Android.Views.ViewStates.Visible;

                if (string.IsNullOrEmpty (_otherPart)) {
                    ProgramManager.ThreadHandler.QueueAction (() => {
                        ProgramManager.PageMessages.RepopulateRecipientList(_isSms);
                    });
                    ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_other_parts_edit_container).Visibility = Android.Views.ViewStates.Visible;
                    ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_container).Visibility = Android.Views.ViewStates.Gone;
                } else {
                    ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_other_parts_edit_container).Visibility = Android.Views.ViewStates.Gone;
                    ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_container).Visibility = Android.Views.ViewStates.Visible;
                }
            }
            else {
                // An existing conversation supplies its own title and hides both the to line and
                // the recipient picker.
                Title = conv.Title;
                toText.Visibility = Android.Views.ViewStates.Gone;
                ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_other_parts_edit_container).Visibility = Android.Views.ViewStates.Gone;
                ((Main)Activity).FindViewById<Android.Widget.LinearLayout> (Resource.Id.messages_popup_container).Visibility = Android.Views.ViewStates.Visible;
            }
        }

        public void LoadData(bool loadFromDb) { }

        public override void OnScreenLoaded() {
            base.OnScreenLoaded ();
        }

        public override void OnScreenWillAppear() {
            base.OnScreenWillAppear ();

            // Uses the same key Update looks up; the messages page keeps it as the current
            // conversation until OnScreenWillDisappear clears it.
            ProgramManager.PageMessages.CurrentConversation = _otherPart + (_isSms ? "_sms" : "_chat");
            ProgramManager.PageMessages.InvalidateMessagePopupEvent += Invalidate;
            SendMessageBtn.Click += onClickSend;
            WriteMessageField.AfterTextChanged += onAfterTextChanged;
            ProgramManager.PageMessages.ClearMessagesAbstract ();

            // A new conversation has no stored or server messages to load.
            if (_conv == null) {
                return;
            }

            int reqCount = ProgramManager.MessageHandler.MessageReqLimit;

            // Stored messages are loaded up to MessageReqLimit before new ones are requested from
            // the server.
            ProgramManager.MessageHandler.LoadMessagesFromDB (_conv, "-1", "", reqCount);
            ProgramManager.PageMessages.GetNewMessagesFromServer (_conv, false);
        }

        public override void OnScreenDidDisappear() {
            base.OnScreenDidDisappear ();
        }

        /// <summary>
        /// Removes every handler OnScreenWillAppear added. Without this, each later appearance
        /// would add another copy, and one tap would send the message several times.
        /// </summary>
        public override void OnScreenWillDisappear() {
            base.OnScreenWillDisappear ();

            resetKeyBoard ();

            ProgramManager.PageMessages.CurrentConversation = "";
            ProgramManager.PageMessages.InvalidateMessagePopupEvent -= Invalidate;

            SendMessageBtn.Click -= onClickSend;
            WriteMessageField.AfterTextChanged -= onAfterTextChanged;
        }
    }
}
