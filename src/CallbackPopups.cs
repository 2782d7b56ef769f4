/*
 * Shows one callback case in detail, renders a single case comment, and lets the user pick which
 * callback categories they belong to. CallbackCasePopup builds its rows once in OnScreenLoaded.
 * Update then fills and shows or hides those rows, and it runs again whenever the case raises
 * InvalidateEvent while the screen is visible. User actions go through
 * ProgramManager.PageCallback, and the screen's dialogs share one builder and alert field so that
 * CloseActionSheet can dismiss whichever was opened last. CallbackCategoryPopup rebuilds its
 * category rows each time it appears, and on save sends the ids of the checked rows and pops
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Views;
using Android.Widget;
using PeldaTro.CustomViews.Elements;
using GarneMex;
using solvelor.PeldaTro;
using PeldaTro.CustomViews.Implementations;
using Android.App;
using GarneMex.Callback;
using PeldaTro.Screens;
using Android.Content;
using Android.Graphics;

namespace PeldaTro
{
    /// <summary>
    /// Detail screen for one callback case: a fixed list of caption/value rows, attachment and
    /// comment lists, an add-comment button and an actions toolbar button.
    /// </summary>
    public class CallbackCasePopup : ScreenSolvelor
    {
        /// <summary>
        /// The case on display; OnScreenWillAppear and OnScreenDidDisappear skip their work when it
        /// is null, while Update and the action sheet read it without a check.
        /// </summary>
        CallbackCase lCallbackCase = null;

        /// <summary>
        /// The setter reads value.Id for the title, so it expects a non-null case; it does not
        /// refresh the rows itself.
        /// </summary>
        public CallbackCase CurrentCase
        {
            get { return lCallbackCase; }
            set {
                lCallbackCase = value;
                Title = lCallbackCase.Id;
            }
        }

        private LinearLayout info;
        private StringElement Id;
        private StringElement Status;
        private StringElement Category;
        private StringElement Reference;
        private StringElement MainContact;
        private StringElement CallTries;

        private StringElement Created;
        private StringElement Closed;
        private StringElement DueDate;
        private StringElement TimeCritical;
        private StringElement Owner;
        private StringElement ClosedBy;
        private StringElement AnnouncedDate;

        private StringHeader AttachmentHeader;
        private LinearLayout Attachments;

        private StringElement CreatedBy;
        private StringHeader CommentHeader;
        private LinearLayout comments;
        private ListElementButton addComment;

        private solvelor.PeldaTro.Main MainActivity;

        /// <summary>
        /// Shared by the add-comment dialog, the action sheet and the delete confirmation; each
        /// dialog overwrites both fields, so they always refer to the most recently built dialog.
        /// </summary>
        private AlertDialog.Builder builder;
        private AlertDialog alert;

        /// <summary>
        /// Only stores references; no views exist until OnScreenLoaded runs, so Update must not be
        /// called before that.
        /// </summary>
        public CallbackCasePopup(solvelor.PeldaTro.Main activity, View rootView, string title, CallbackCase cc) : base(activity, rootView, title)
        {
            MainActivity = activity;
            lCallbackCase = cc;
        }

        public override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            // Both containers are looked up in the activity's current layout, so that layout must
            // contain ccInfo and ccComments.
            info = Activity.FindViewById<LinearLayout>(Resource.Id.ccInfo);
            comments = Activity.FindViewById<LinearLayout>(Resource.Id.ccComments);

            // Each row starts with an empty value; Update fills it in later. Only the Id caption
            // is a literal, and the rest come from the localized string table.
            Id = new StringElement(Activity, "Id", "");
            Status = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("status"), "");
            Category = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("category"), "");
            Reference = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("reference"), "");
            MainContact = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("number"), "");
            CallTries = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("call_tries"), "");
            Created = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("created_date"), "");
            Closed = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("closed_date"), "");
            DueDate = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("due_date"), "");
            TimeCritical = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("time_critical"), "");
            // Empty caption here because Update sets it from CreatedByLabel on every refresh.
            CreatedBy = new StringElement(Activity, "", "");
            // TimeCritical uses only its centered caption as a colored status line; its value view
            // is hidden.
            TimeCritical.Value.Visibility = ViewStates.Gone;
            TimeCritical.Caption.Gravity = GravityFlags.Center;
            Owner = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("owner"), "");
            ClosedBy = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("closed_by"), "");
            AnnouncedDate = new StringElement(Activity, ProgramManager.MainHandler.GetStringByKeyName("announced_date"), "");

            AttachmentHeader = new StringHeader(Activity, ProgramManager.MainHandler.GetStringByKeyName("attachments"));
            Attachments = new LinearLayout(Activity);

            CommentHeader = new StringHeader(Activity, ProgramManager.MainHandler.GetStringByKeyName("comments"));
            addComment = new ListElementButton(Activity);
            // Matches the button's left and right padding to the Id caption so its text lines up
            // with the rows above, and keeps the button's own top and bottom padding.
            addComment.SetPadding(Id.Caption.PaddingLeft, addComment.PaddingTop, Id.Caption.PaddingRight, addComment.PaddingBottom);
            addComment.Text = ProgramManager.MainHandler.GetStringByKeyName("add_comment");
            // Converts 25 density-independent units to pixels; at a density of 2.0 the icon is
            // scaled to 50 by 50 pixels.
            int w = (int)(Activity.Resources.DisplayMetrics.Density * 25);
            addComment.Image = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Activity.Resources, Resource.Drawable.bubble_plus), w, w, true);
            addComment.Click += delegate (object send, EventArgs ev)
            {
                // A new builder is made on each click, and it replaces the shared field, so
                // CloseActionSheet will dismiss this dialog if it is the latest one.
                builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeDeviceDefaultLight));
                builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("add_comment"));
                EditText input = new EditText(Activity);
                input.SetSelectAllOnFocus(true);

                builder.SetNegativeButton(Resource.String.Cancel, (s, e) => { });
                builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("add"), (s, e) =>
                {
                    // Only an exactly empty input is ignored; text made only of spaces is still
                    // sent to AddComment for the current case id.
                    if (input.Text != "")
                    {
                        ProgramManager.PageCallback.AddComment(lCallbackCase.Id, input.Text);
                    }
                });

                alert = builder.Create();
                // The input is attached after Create but before Show, so it appears as the dialog
                // body.
                alert.SetView(input);
                alert.Show();
            };

            // The order of these calls is the on-screen order; the comment rows go into the
            // separate ccComments container, not into info.
            info.AddView(Id);
            info.AddView(TimeCritical);
            info.AddView(Owner);
            info.AddView(Status);
            info.AddView(Category);
            info.AddView(Reference);
            info.AddView(MainContact);
            info.AddView(CallTries);
            info.AddView(DueDate);
            info.AddView(AnnouncedDate);
            info.AddView(Created);
            info.AddView(CreatedBy);
            info.AddView(Closed);
            info.AddView(ClosedBy);
            info.AddView(AttachmentHeader);
            info.AddView(Attachments);
            info.AddView(CommentHeader);
            info.AddView(addComment);

            // The bottom toolbar carries a single actions button that opens the action sheet for
            // the current case.
            ShowToolBar = true;
            ShowMyStatusButton = false;
            BarButton actionsButton = new BarButton(Activity, ProgramManager.MainHandler.GetStringByKeyName("actions"));
            actionsButton.Click += delegate
            {
                OpenActionSheet(Activity);
            };
            BottomToolBarButtons = new List<BarButton>()
            {
                actionsButton
            };
        }

        public override void OnScreenWillAppear()
        {
            base.OnScreenWillAppear();
            // Without a case there is nothing to show and nothing to subscribe to.
            if (lCallbackCase == null) return;
            // Fills the rows right away, then subscribes so that later invalidations refresh them;
            // Update ignores its argument, so null is enough.
            Update(null);
            lCallbackCase.InvalidateEvent += Update;
        }

        public override void OnScreenDidDisappear()
        {
            base.OnScreenDidDisappear();
            if (lCallbackCase == null) return;
            // Removes the handler added on appear, so a hidden screen stops refreshing; each
            // appear/disappear pair adds and removes it exactly once.
            lCallbackCase.InvalidateEvent -= Update;
        }

        public override void OnScreenWillDisappear()
        {
            base.OnScreenWillDisappear();
            // Dismisses any dialog this screen opened, so it does not stay up after the screen
            // leaves.
            CloseActionSheet();
        }

        /// <summary>
        /// Refreshes every row from the case, wrapped in ProgramManager.MainHandler.Run; it is
        /// called directly on appear and as the InvalidateEvent handler afterwards.
        /// </summary>
        public void Update(EventArgs args)
        {
            ProgramManager.MainHandler.Run(() =>
            {
                // A removed case pops this screen and skips the refresh.
                if (lCallbackCase.Removed)
                {
                    MainActivity.NavigationController.PopScreen(true);
                    return;
                }
                // The case color number is used twice: its string form picks the color for the
                // TimeCritical and DueDate captions, and the number itself picks the status text.
                int ccYPriority = lCallbackCase.GetSafeCaseColor();
                string priority = ccYPriority.ToString();

                Id.Value.Text = lCallbackCase.Id;
                TimeCritical.Caption.SetTextColor(CallbackCaseView.GetStatusColor(priority));
                TimeCritical.Caption.Text = ProgramManager.PageCallback.GetCaseColorText(ccYPriority);
                Status.Value.Text = ProgramManager.MainHandler.GetStringByKeyName(lCallbackCase.GetDisplayStatus());
                Category.Value.Text = lCallbackCase.CategoryDescription;
                Reference.Value.Text = lCallbackCase.Reference;
                MainContact.Value.Text = lCallbackCase.MainContact;
                CallTries.Value.Text = lCallbackCase.TotalCallTries.ToString();

                Created.Value.Text = lCallbackCase.DateAsString(lCallbackCase.InitEpoch);
                DueDate.Caption.SetTextColor(CallbackCaseView.GetStatusColor(priority));
                DueDate.Value.Text = lCallbackCase.DateAsString(lCallbackCase.DueEpochEnd);
                CreatedBy.Value.Text = lCallbackCase.CreatedByFormatted();
                CreatedBy.Caption.Text = lCallbackCase.CreatedByLabel();

                // Shows the localized "none" when DateAsString returns an empty string; the row is
                // still hidden further down when DueEpochEnd itself is null or empty.
                if (DueDate.Value.Text == "")
                {
                    DueDate.Value.Text = ProgramManager.MainHandler.GetStringByKeyName("none");
                }

                // Announced chooses which due epochs are shown: "start" shows DueEpoch, "end"
                // shows DueEpochEnd, and "start_end" joins both with the localized "to" text,
                // adding no spaces here. Any other value, null included, hides the row.
                if (lCallbackCase.Announced == "start")
                {
                    AnnouncedDate.Value.Text = lCallbackCase.DateAsString(lCallbackCase.DueEpoch);
                    AnnouncedDate.Visibility = ViewStates.Visible;
                } else if (lCallbackCase.Announced == "end")
                {
                    AnnouncedDate.Value.Text = lCallbackCase.DateAsString(lCallbackCase.DueEpochEnd);
                    AnnouncedDate.Visibility = ViewStates.Visible;
                } else if (lCallbackCase.Announced == "start_end")
                {
                    AnnouncedDate.Value.Text = lCallbackCase.DateAsString(lCallbackCase.DueEpoch) + ProgramManager.MainHandler.GetStringByKeyName("to") + lCallbackCase.DateAsString(lCallbackCase.DueEpochEnd);
                    AnnouncedDate.Visibility = ViewStates.Visible;
                } else
                {
                    AnnouncedDate.Value.Text = ProgramManager.MainHandler.GetStringByKeyName("not_announced");
                    AnnouncedDate.Visibility = ViewStates.Gone;
                }

                // Both lists are cleared and rebuilt on each refresh, so repeated updates do not
                // pile up duplicate rows.
                loadAttachments();
                loadComments();

                // Stays empty when the case has no closed epoch; this string then decides whether
                // both the Closed and ClosedBy rows are shown.
                string ClosedDate = string.IsNullOrEmpty(lCallbackCase.ClosedEpoch) ? "" : lCallbackCase.DateAsString(lCallbackCase.ClosedEpoch);

                Closed.Value.Text = ClosedDate;

                ClosedBy.Value.Text = lCallbackCase.ClosedByFormatted();

                Owner.Value.Text = lCallbackCase.GetFirstOwner();

                // The creator row is hidden when its text matches the main contact text exactly,
                // for example when both read the same number.
                if (CreatedBy.Value.Text == MainContact.Value.Text)
                {
                    CreatedBy.Visibility = ViewStates.Gone;
                }
                else
                {
                    CreatedBy.Visibility = ViewStates.Visible;
                }

                // The owner row is hidden when GetFirstOwner returns an empty string.
                if (Owner.Value.Text == "")
                {
                    Owner.Visibility = ViewStates.Gone;
                }
                else
                {
                    Owner.Visibility = ViewStates.Visible;
                }

                if (string.IsNullOrEmpty(lCallbackCase.Reference))
                {
                    Reference.Visibility = ViewStates.Gone;
                }
                else
                {
                    Reference.Visibility = ViewStates.Visible;
                }

                // The due-date row is shown only when the case has an end due epoch.
                if (string.IsNullOrEmpty(lCallbackCase.DueEpochEnd))
                {
                    DueDate.Visibility = ViewStates.Gone;
                }
                else
                {
                    DueDate.Visibility = ViewStates.Visible;
                }

                // The closed date and closed-by rows are shown or hidden together.
                if (ClosedDate != "")
                {
                    ClosedBy.Visibility = ViewStates.Visible;
                    Closed.Visibility = ViewStates.Visible;
                }
                else
                {
                    ClosedBy.Visibility = ViewStates.Gone;
                    Closed.Visibility = ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Rebuilds the attachment rows from the case; the header is shown only when there is at
        /// least one attachment.
        /// </summary>
        private void loadAttachments()
        {
            AttachmentHeader.Visibility = lCallbackCase.Attachments.Count > 0 ? ViewStates.Visible : ViewStates.Gone;
            AttachmentHeader.Invalidate();
            Attachments.RemoveAllViews();
            if (lCallbackCase.Attachments.Count > 0)
            {
                foreach (Attachment att in lCallbackCase.Attachments) 
                {
                    AttachmentView attView = new AttachmentView(att);

                    // An attachment gets a hint and a click handler only when the case has no
                    // owners or the current extension is one of them; otherwise it is listed
                    // without either.
                    if (lCallbackCase.Owners.Count == 0 || lCallbackCase.HasOwner(ProgramManager.Extension))
                    {
                        attView.Value = ProgramManager.MainHandler.GetStringByKeyName("click_to_listen");
                        attView.Click += (object sender, EventArgs args) =>
                        {
                            // The click first takes the case, then retrieves this attachment by
                            // its id in the continuation; each foreach pass captures its own att.
                            ProgramManager.PageCallback.TakeCase(lCallbackCase, () => { ProgramManager.PageCallback.RetrieveAttachment(att.Id); });
                        };
                    }

                    Attachments.AddView(attView);
                }
            }
            Attachments.Invalidate();
        }

        /// <summary>
        /// Rebuilds the comment list, or shows a single placeholder row when the case has no
        /// comments.
        /// </summary>
        private void loadComments()
        {
            comments.RemoveAllViews();
            if (lCallbackCase.Comments.Count > 0)
            {
                foreach (Comment com in lCallbackCase.Comments)
                {
                    comments.AddView(new CommentView(Activity, com));
                }
            } else
            {
                comments.AddView(new DummyView(Activity, ProgramManager.MainHandler.GetStringByKeyName("no_comments")));
            }
            comments.Invalidate();
        }

        /// <summary>
        /// Lists the case's actions and runs the chosen one by comparing its label with localized
        /// strings, so the labels from GetCaseActions must match those strings exactly.
        /// </summary>
        private void OpenActionSheet(Context context)
        {
            List<string> btns = lCallbackCase.GetCaseActions();
            // The add-category label is built the same way as the matching action label: localized
            // "add", then the category description, a space and "as_your_category".
            string addCat = ProgramManager.MainHandler.GetStringByKeyName("add") + this.lCallbackCase.CategoryDescription + " " + ProgramManager.MainHandler.GetStringByKeyName("as_your_category");
            // With no actions no dialog opens, and the builder and alert fields keep their earlier
            // dialog.
            if (btns.Count == 0) return;
            builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("callback_case") + " " + lCallbackCase.Id);
            builder.SetItems(btns.ToArray(), (sender, e) =>
            {
                // Guards the index before using it to read the label list.
                if (e.Which < btns.Count)
                {
                    int index = (int)e.Which;
                    if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("call_case"))
                    {
                        // Call, voicemail and attachment actions first take the case, then act in
                        // the continuation; "handle" only takes it.
                        ProgramManager.PageCallback.TakeCase(lCallbackCase, () => { ProgramManager.PageCallback.CallCase(lCallbackCase, lCallbackCase.MainContact, null); });
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("sms_case"))
                    {
                        // SMS opens the messages popup for the main contact, passing it as both
                        // arguments, and does not take the case.
                        ProgramManager.PageMessages.SetMessagesPopup(lCallbackCase.MainContact, lCallbackCase.MainContact, true);
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("handle"))
                    {
                        ProgramManager.PageCallback.TakeCase(lCallbackCase, null);
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("resign"))
                    {
                        ProgramManager.PageCallback.ResignCase(lCallbackCase);
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("close"))
                    {
                        ProgramManager.PageCallback.CloseCase(lCallbackCase);
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("voicemail_listen"))
                    {
                        ProgramManager.PageCallback.TakeCase(lCallbackCase, () => { ProgramManager.PageCallback.RetrieveVoiceMail(lCallbackCase.MainContact); });
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("reopen"))
                    {
                        ProgramManager.PageCallback.ReopenCase(lCallbackCase);
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("change"))
                    {
                    }
                    else if (btns[index] == ProgramManager.MainHandler.GetStringByKeyName("delete"))
                    {
						// The confirmation replaces the shared builder and alert, so
						// CloseActionSheet now dismisses this dialog; the case is deleted only on
						// the positive button.
						builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
						builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("are_you_sure_delete_case") + " " + this.lCallbackCase.Id + "?");
						builder.SetItems(new string[0], (s, ev) =>
						{
						});
						builder.SetNegativeButton(Resource.String.Cancel, (s, ev) =>
						{
						});
						builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("delete"), (s, ev) =>
						{
							ProgramManager.PageCallback.DeleteCase(lCallbackCase);
						});

						alert = builder.Create();
						alert.Show();
					}
                    else if (btns[index] == addCat)
                    {
                        // Saves the user's full membership list: their current categories for the
                        // extension plus this case's category id.
                        List<string> cats = ProgramManager.CallbackHandler.GetCategoriesForUser(ProgramManager.Extension);
                        cats.Add(lCallbackCase.CategoryId);
                        ProgramManager.PageCallback.SaveMemberShip(cats.ToArray());
                    }
                }
            });
            builder.SetNegativeButton(Resource.String.Cancel, (s, ev) => { });
            alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Dismisses the most recently created dialog; builder stays null until the first dialog is
        /// built, which keeps alert from being used before it is set.
        /// </summary>
        public void CloseActionSheet()
        {
            if(builder != null)
                alert.Dismiss();
        }
    }

    /// <summary>
    /// One comment row: author, text and date stacked vertically on white, with a thin gray line
    /// below.
    /// </summary>
    public class CommentView : LinearLayout
    {
        private Comment _comment = null;

        /// <summary>
        /// Setting a new comment re-renders all three text views right away.
        /// </summary>
        public Comment Comment
        {
            get { return _comment; }
            set {
                _comment = value;
                setContent();
            }
        }

        private TextView authorView, textView, dateView;
        private View seperator;

        public CommentView(Context context, Comment comment) : base(context)
        {
            _comment = comment;
            LinearLayout.LayoutParams lParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            LayoutParameters = lParams;
            SetBackgroundColor(Android.Graphics.Color.White);
            Orientation = Android.Widget.Orientation.Vertical;

            authorView = new TextView(context);
            textView = new TextView(context);
            dateView = new TextView(context);
            // 10 and 5 density-independent units in pixels; at a density of 3 that is 30 and 15.
            // Only the author line gets top padding, so the three lines sit close together.
            int p = (int)(context.Resources.DisplayMetrics.Density * 10);
            int p2 = (int)(context.Resources.DisplayMetrics.Density * 5);
            authorView.SetPadding(p, p2, p, p2);
            textView.SetPadding(p, 0, p, p2);
            dateView.SetPadding(p, 0, p, p2);

            // One layout-params object is shared by all three text views: full width, content
            // height.
            ViewGroup.LayoutParams mParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            authorView.LayoutParameters = mParams;
            textView.LayoutParameters = mParams;
            dateView.LayoutParameters = mParams;
            authorView.SetTextColor(Android.Graphics.Color.Gray);
            textView.SetTextColor(Android.Graphics.Color.DarkGray);
            dateView.SetTextColor(Android.Graphics.Color.Gray);
            // The separator is one density-independent unit tall and spans the full width.
            ViewGroup.LayoutParams sParams = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 1));
            seperator = new View(context);
            seperator.SetBackgroundColor(Android.Graphics.Color.LightGray);
            seperator.LayoutParameters = sParams;

            AddView(authorView);
            AddView(textView);
            AddView(dateView);
            AddView(seperator);

            // Runs only after the views exist, and it reads the comment's fields, so the comment
            // passed in must not be null.
            setContent();
        }

        private void setContent()
        {
            authorView.Text = _comment.AuthorName;
            textView.Text = _comment.Text;
            // The creation epoch is formatted by ProgramManager.DateFormatter.SmartFormat.
            dateView.Text = ProgramManager.DateFormatter.SmartFormat(_comment.CreatedEpoch);
        }
    }

    /// <summary>
    /// Category membership screen: one row per callback category with a member checkbox, and cancel
    /// and save buttons in the top bar.
    /// </summary>
    public class CallbackCategoryPopup : ScreenSolvelor
    {
        private LinearLayout categoryList;

        private solvelor.PeldaTro.Main MainActivity;

        public CallbackCategoryPopup(solvelor.PeldaTro.Main activity, View rootView, string title) : base(activity, rootView, title)
        {
            MainActivity = activity;

            // Cancel uses the activity's back-button handler to leave without saving.
            TopBarButton cancelBtn = new TopBarButton(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("cancel"));
            cancelBtn.Click += MainActivity.BackButtonPressed;
            TopBarButtonsLeft = new List<TopBarButton>() {
                cancelBtn
            };

            TopBarButton saveBtn = new TopBarButton(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("save"));
            // Collects the ids of the checked category rows and saves them as the whole membership
            // list, then pops the screen; placeholder rows fail the cast and are skipped.
            saveBtn.Click += (object s, EventArgs e) =>
            {
                List<string> mem = new List<string>();
                // Uses the same lock object as the rebuild in OnScreenWillAppear, so reading the
                // rows and rebuilding them do not interleave on threads that take this lock.
                lock (categoryList)
                {
                    int totalCnt = categoryList.ChildCount;
                    for (int i = 0; i < totalCnt; i++)
                    {
                        CallbackCategoryView cView = categoryList.GetChildAt(i) as CallbackCategoryView;
                        if (cView != null && cView.IsMember.Checked)
                        {
                            mem.Add(cView.lCallbackCategory.Id);
                        }
                    }
                }
                ProgramManager.PageCallback.SaveMemberShip(mem.ToArray());
                MainActivity.NavigationController.PopScreen(true);
            };
            TopBarButtonsRight = new List<TopBarButton>() {
                saveBtn
            };
        }

        public override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            ShowMyStatusButton = false;
            // The save handler and OnScreenWillAppear both lock on categoryList, so this must run
            // before either of them.
            categoryList = Activity.FindViewById<LinearLayout>(Resource.Id.categorylist);
        }

        public override void OnScreenWillAppear()
        {
            base.OnScreenWillAppear();
            // Clears the previous rows so that appearing again does not duplicate them.
            lock (categoryList)
            {
                categoryList.RemoveAllViews();
            }

            List<CallbackCategory> cats;
            // Copies the categories while holding a lock on the shared collection, then builds the
            // rows from that copy outside that lock.
            lock (ProgramManager.CallbackHandler.Categories)
            {
                cats = ProgramManager.CallbackHandler.Categories.ToList();
            }

            // With no categories, a single placeholder row is shown instead; saving then sends an
            // empty membership list.
            if (cats.Count > 0)
            {
                foreach (CallbackCategory cat in cats)
                {
                    CallbackCategoryView catView = new CallbackCategoryView(Activity, cat);
                    lock (categoryList)
                    {
                        categoryList.AddView(catView);
                    }
                }
            } else
            {
                lock (categoryList)
                {
                    categoryList.AddView(new DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_categories")));
                }
            }
        }

        /// <summary>
        /// Nothing beyond the base behavior happens when the screen has disappeared.
        /// </summary>
        public override void OnScreenDidDisappear()
        {
            base.OnScreenDidDisappear();
        }

        /// <summary>
        /// Unlike the case screen, there is no dialog to close before leaving.
        /// </summary>
        public override void OnScreenWillDisappear()
        {
            base.OnScreenWillDisappear();
        }
    }
}
