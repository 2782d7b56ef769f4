/*
 * Draws one callback case as a list row and opens a dialog of actions for it when clicked. The
 * constructor that takes a case stores it, subscribes Update to the case's InvalidateEvent and
 * prepares the paints. Draw paints a status icon on the right and status and category text on the
 * left. A middle column starting at 40% of the width holds the date and main contact, and a
 * comment row appears when the case has comments. Icons and status colors live in static
 * dictionaries that are filled on first use and shared by every instance.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using GarneMex;
using System.Collections.Generic;
using GarneMex.Callback;
using Android.Database.Sqlite;
using Android.Content.Res;
using Android.Text;
using Android.Content.PM;
using GarneMex.Pages;

namespace PeldaTro.CustomViews.Implementations
{
    public sealed class CallbackCaseView : DropDownListViewButton
    {
        /// <summary>
        /// Shared icon cache keyed by short names. SetUpImages must run before Initialize or Draw
        /// read from it, or the indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, Bitmap> imageDic = new Dictionary<string, Bitmap>();
        public CallbackCase lCallbackCase;
        AlertDialog.Builder builder;
        AlertDialog alert;
        /// <summary>
        /// Maps a case color number, held as a string, to a paint color. GetStatusColor fills it on
        /// first use.
        /// </summary>
        private static readonly Dictionary<string,Color> caseColors = new Dictionary<string,Color>();
        public int lastCommentCount;

        /// <summary>
        /// statusImage and dateImage are picked again from imageDic on every Draw. phoneNumberImage
        /// is set once in Initialize.
        /// </summary>
        private Bitmap statusImage, dateImage, phoneNumberImage;
        private Paint _paint;
        private RectF bitmapRect;
        public CallbackCaseView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public CallbackCaseView(Context context) : base(context) { }

        /// <summary>
        /// The handler stays attached to the case until Dispose removes it, so the case can keep
        /// calling Update on this view until then.
        /// </summary>
        public CallbackCaseView(Context context, CallbackCase callback) : base(context)
        {
            this.lCallbackCase = callback;

            this.lastCommentCount = lCallbackCase.Comments.Count;
            callback.InvalidateEvent += Update;

            Initialize(context);
        }

        void Initialize(Context context)
        {
            // The icons must be loaded before the phone icon is read from the cache below.
            CallbackCaseView.SetUpImages(context);

            var l = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            this.LayoutParameters = l;

            // Paint sizes are in pixels, so they are multiplied by the display density. At density
            // 2 the bold text is 32 px.
            boldText.TextSize = 16 * this.Context.Resources.DisplayMetrics.Density;
            boldText.FakeBoldText = true;
            boldText.Color = Color.ParseColor("#3A3A3A");

            grayText.TextSize = 14 * this.Context.Resources.DisplayMetrics.Density;
            grayText.Color = Color.ParseColor("#6A6A6A");

            this.p.Color = Color.White;

            this.phoneNumberImage = imageDic["phone"];
            this.bitmapRect = new RectF();
            this._paint = new Paint();
            this._paint.AntiAlias = true;
            this._paint.FakeBoldText = true;
            // _paint draws the date and gets a different color for each case in Draw, so it copies
            // the bold size instead of changing boldText itself.
            this._paint.TextSize = boldText.TextSize;
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            if (this.lCallbackCase != null)
            {
                this.lastCommentCount = lCallbackCase.Comments.Count;

                // GetDisplayImage must return one of the keys added in SetUpImages, such as
                // "waiting" or "done".
                statusImage = imageDic[lCallbackCase.GetDisplayImage()];
                var status = lCallbackCase.GetDisplayStatus();

                var pad = 5 * this.Context.Resources.DisplayMetrics.Density;
                var dif = Height - statusImage.Height;
                float top = pad;

                // The icon is centered vertically when the spare height is more than two paddings;
                // otherwise it keeps a fixed top padding. For example, at density 2 with Height
                // 160 and a 60 px icon, pad is 10 and dif is 100, so top is 50.
                if (dif > pad * 2)
                    top = dif / 2;

                // The icon is drawn in a square whose side is the row height minus equal top and
                // bottom margins. In the example above the side is 60, so the rect runs from
                // Width-70 to Width-10 and from 50 to 110. With little spare height the side
                // shrinks to Height-2*pad and the bitmap is scaled into it.
                float bitmapLeft = Height - (2 * top);
                bitmapRect.Left = Width - (bitmapLeft + pad);
                bitmapRect.Top = top;
                bitmapRect.Right = Width - pad;
                bitmapRect.Bottom = bitmapLeft + top;

                canvas.DrawBitmap(statusImage, null, bitmapRect, this.p);

                // The color number is turned into a string because the caseColors keys are
                // strings.
                int colorNr = this.lCallbackCase.GetSafeCaseColor();

                string nrStr = colorNr.ToString();



                var t = ProgramManager.MainHandler.GetStringByKeyName(status);
                // The left column is 40% of the width minus three paddings. Ellipsize shortens
                // text that does not fit, and a null result falls back to the full string.
                var ele = TextUtils.Ellipsize(t, boldText, ((float)(Width * 0.4f) - 3 * pad), TextUtils.TruncateAt.End);
                canvas.DrawText(ele == null ? t : ele, pad * 2, 21 * this.Context.Resources.DisplayMetrics.Density, boldText);

                var r3 = TextUtils.Ellipsize(lCallbackCase.CategoryDescription, grayText, ((float)(Width * 0.4f) - 3 * pad), TextUtils.TruncateAt.End);

                canvas.DrawText(r3 == null ? lCallbackCase.CategoryDescription : r3, pad * 2, 39 * this.Context.Resources.DisplayMetrics.Density, grayText);


                var t2 = "";
                var t3 = false;
                // A due date takes priority and is shown with the warning icon in the case's
                // color. A case without one shows its init date in gray with the submitted icon.
                if (t3 = !string.IsNullOrEmpty(this.lCallbackCase.DueEpochEnd))
                {
                    t2 = lCallbackCase.DateAsString(lCallbackCase.DueEpochEnd);
                    this._paint.Color = GetStatusColor(nrStr);
                    this.dateImage = imageDic["warning"];
                }
                else
                {
                    t2 = lCallbackCase.DateAsString(lCallbackCase.InitEpoch);
                    this._paint.Color = GetStatusColor("-1");
                    this.dateImage = imageDic["submitted"];
                }

                canvas.DrawBitmap(this.dateImage, this.Width * 0.4f, 7 * this.Context.Resources.DisplayMetrics.Density, this.p);
                canvas.DrawText(t2, this.Width * 0.4f + dateImage.Width + pad, 21 * this.Context.Resources.DisplayMetrics.Density, this._paint);

                var lastComment = lCallbackCase.MainContact;
                // The phone icon sits 12 dp below the bottom of the date icon, and the main
                // contact text is drawn beside it.
                canvas.DrawBitmap(this.phoneNumberImage, this.Width * 0.4f, this.dateImage.Height + 12 * this.Context.Resources.DisplayMetrics.Density, this.p);
                canvas.DrawText(lastComment, this.Width * 0.4f + dateImage.Width + pad, 40 * this.Context.Resources.DisplayMetrics.Density, grayText);

                // The comment row shows the count, the comment icon, and then the text of
                // Comments[0], ellipsized to 90% of the width and starting after the icon.
                if (lCallbackCase.Comments.Count > 0)
                {
                    var lastCom = lCallbackCase.Comments[0].Text;
                    var caseTitle = lCallbackCase.Comments.Count.ToString();

                    canvas.DrawText(caseTitle, pad * 2, 65 * this.Context.Resources.DisplayMetrics.Density, grayText);
                    var w = grayText.MeasureText(caseTitle) + pad * 2;
                    canvas.DrawBitmap(imageDic["comment"], w, 52 * this.Context.Resources.DisplayMetrics.Density, this.p);

                    var r = TextUtils.Ellipsize(lastCom, grayText, ((float)(Width * 0.9f)), TextUtils.TruncateAt.End);

                    canvas.DrawText(r == null ? lastCom : r, w + imageDic["comment"].Width + pad, 65 * this.Context.Resources.DisplayMetrics.Density, grayText);
                }
            }
            else { Console.WriteLine("WARNING: Missing case object in CallbackCaseView"); }
        }

        /// <summary>
        /// The cache is filled only while it is empty, so the first caller's density sets all icon
        /// sizes for the process. Small icons are 15 dp square, voicemail is 30 dp and the four
        /// status icons are 30 dp; at density 2 that is 30 px and 60 px. The "comment" key holds
        /// the message drawable.
        /// </summary>
        public static void SetUpImages(Context context)
        {
            if (imageDic.Count == 0)
            {
                imageDic.Add("voicemail", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.voicemail));
                imageDic.Add("waiting", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.waiting));
                imageDic.Add("done", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.done));
                imageDic.Add("processed", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.processed));
                imageDic.Add("you_process", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.you_process));
                imageDic.Add("submitted", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.submitted));


                imageDic.Add("phone", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.phone));
                imageDic.Add("warning", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.warning));
                imageDic.Add("comment", BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.message));

                // The cast to int truncates, so at density 1.5 a 15 dp icon becomes 22 px.
                var phoneAndStatusImageSize = (int)(context.Resources.DisplayMetrics.Density * 15);
                imageDic["voicemail"] = Bitmap.CreateScaledBitmap(imageDic["voicemail"], phoneAndStatusImageSize * 2, phoneAndStatusImageSize * 2, true);
                imageDic["phone"] = Bitmap.CreateScaledBitmap(imageDic["phone"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["submitted"] = Bitmap.CreateScaledBitmap(imageDic["submitted"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["warning"] = Bitmap.CreateScaledBitmap(imageDic["warning"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["comment"] = Bitmap.CreateScaledBitmap(imageDic["comment"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);

                phoneAndStatusImageSize = (int)(context.Resources.DisplayMetrics.Density * 30);
                imageDic["waiting"] = Bitmap.CreateScaledBitmap(imageDic["waiting"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["done"] = Bitmap.CreateScaledBitmap(imageDic["done"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["processed"] = Bitmap.CreateScaledBitmap(imageDic["processed"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
                imageDic["you_process"] = Bitmap.CreateScaledBitmap(imageDic["you_process"], phoneAndStatusImageSize, phoneAndStatusImageSize, true);
            }
        }

        /// <summary>
        /// Keys "-1" through "4" are filled on the first call. Any other key, such as "7", falls
        /// back to gray, the same color as "-1".
        /// </summary>
        public static Color GetStatusColor(string safeCaseColor)
        {
            if (caseColors.Count == 0)
            {
                caseColors.Add("-1", Color.Gray);
                caseColors.Add("0", Color.ParseColor("#26A626"));
                caseColors.Add("1", Color.Blue);
                caseColors.Add("2", Color.ParseColor("#CCB200"));
                caseColors.Add("3", Color.OrangeRed);
                caseColors.Add("4", Color.Red);
            }

            if (!caseColors.ContainsKey(safeCaseColor))
                return caseColors["-1"];
            else
                return caseColors[safeCaseColor];
        }

        public override void OnClick(Context context)
        {
            openActionSheet(context);
        }

        /// <summary>
        /// Handles the case's InvalidateEvent. It closes the action dialog, whose items were built
        /// from the case before the change, and asks for a redraw with PostInvalidate, which may be
        /// called off the UI thread.
        /// </summary>
        public void Update(EventArgs args)
        {
            CloseActionSheet();
            this.PostInvalidate();
        }

        /// <summary>
        /// These keys are looked up through GetStringByKeyName. The dialog compares the chosen item
        /// with their localized text, so GetCaseActions must return exactly those strings.
        /// </summary>
        const string deleteCase = "delete";
        const string takeCase = "handle";
        const string resignCase = "resign";
        const string closeCase = "close";
        const string reopen = "reopen";
        const string change = "change";
        const string doCall = "call_case";
        const string sms = "sms_case";
        const string listen = "voicemail_listen";

        /// <summary>
        /// Localized label for joining the case's category. It is rebuilt each time the sheet
        /// opens, so it matches the current category description.
        /// </summary>
        String addCat;

        private void openActionSheet(Context context)
        {
            // An empty action list opens no dialog.
            List<string> btns = lCallbackCase.GetCaseActions();

            if (btns.Count == 0)
                return;
            
            addCat = ProgramManager.MainHandler.GetStringByKeyName("add") + this.lCallbackCase.CategoryDescription + " " + ProgramManager.MainHandler.GetStringByKeyName("as_your_category");

            builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("callback_case") + " " + lCallbackCase.Id);
            // Items are matched by label text, not by position. A label that equals none of the
            // known strings does nothing.
            builder.SetItems(btns.ToArray(), (sender, e) =>
            {
                if (e.Which < btns.Count)
                {
                    int nr = e.Which;
                    if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(doCall)) //do call
                    {
                        // Calling and voicemail first take the case and pass the follow-up step to
                        // TakeCase as a continuation.
                        ProgramManager.PageCallback.TakeCase(this.lCallbackCase, () => { ProgramManager.PageCallback.CallCase(this.lCallbackCase, this.lCallbackCase.MainContact); });
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(listen)) //listen voicemail
                    {
                        ProgramManager.PageCallback.TakeCase(this.lCallbackCase, () => { ProgramManager.PageCallback.RetrieveVoiceMail(this.lCallbackCase.MainContact); });
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(sms))
                    {
                        ProgramManager.PageMessages.SetMessagesPopup(this.lCallbackCase.MainContact, this.lCallbackCase.MainContact, true);
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(takeCase))
                    {
                        ProgramManager.PageCallback.TakeCase(this.lCallbackCase);
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(resignCase))
                    {
                        ProgramManager.PageCallback.ResignCase(this.lCallbackCase);
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(closeCase))
                    {
                        ProgramManager.PageCallback.CloseCase(this.lCallbackCase);
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(reopen))
                    {
                        ProgramManager.PageCallback.ReopenCase(this.lCallbackCase);
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(change))
                    {
                    }
                    else if (btns[nr] == ProgramManager.MainHandler.GetStringByKeyName(deleteCase))
                    {
                        // Delete asks for confirmation in a second dialog. builder and alert now
                        // point to that dialog, so CloseActionSheet dismisses this one.
                        builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
                        builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("are_you_sure_delete_case") + " " + lCallbackCase.Id + "?");
                        builder.SetItems(new string[] { }, (s, ev) =>
                        {
                            
                        });
                        builder.SetNegativeButton(Resource.String.Cancel, (s, ev) =>
                        {
                            
                        });
                        builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName(deleteCase), (s, ev) =>
                        {
                            ProgramManager.PageCallback.DeleteCase(this.lCallbackCase);
                        });

                        alert = builder.Create();
                        alert.Show();
                    }
                    else if (btns[nr] == addCat)
                    {
                        // Adds the case's category to the user's current categories and saves the
                        // combined list as the new membership.
                        var cats = ProgramManager.CallbackHandler.GetCategoriesForUser(ProgramManager.Extension);
                        cats.Add(lCallbackCase.CategoryId);
                        ProgramManager.PageCallback.SaveMemberShip(cats.ToArray());
                    }
                }
            });
            builder.SetNegativeButton(Resource.String.Cancel, (s, ev) =>
            {
                
            });

            alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Dismisses the most recently created dialog. Before the first click builder is null and
        /// nothing happens.
        /// </summary>
        public void CloseActionSheet()
        {
            if (builder != null)
                alert.Dismiss();
        }

        /// <summary>
        /// Removes the handler so the case no longer calls Update on a disposed view.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

           if (lCallbackCase!=null)
            lCallbackCase.InvalidateEvent -= Update;
        }
    }
}
