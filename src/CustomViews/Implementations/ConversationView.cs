/*
 * Draws one conversation row entirely on a canvas, with an avatar at the left, the title and
 * last-activity time on the first line, and the message preview and an SMS or CHAT tag on the
 * second. The view subscribes to the conversation's InvalidateEvent and, for chats, the matched
 * contact's, and Update answers with PostInvalidate so Draw re-reads the model. Draw also queues
 * the photo download or caching when the contact picture is not ready, and a later invalidation
 * shows it. Dispose drops the subscriptions.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Content.PM;
using Android.Net;
using Android.Text;
using Android.Util;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.OS;

namespace PeldaTro.CustomViews.Implementations
{
    public sealed class ConversationView : DropDownListViewButton
    {
        /// <summary>
        /// Shared by every instance: holds the two placeholder bitmaps, created by the first view
        /// that finds the dictionary empty and then reused.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, Bitmap> imageDic = new System.Collections.Generic.Dictionary<string, Bitmap>();

        private Paint photoP = new Paint();
        private PorterDuffXfermode srcOver = new PorterDuffXfermode(PorterDuff.Mode.SrcOver);
        private PorterDuffXfermode srcIn = new PorterDuffXfermode(PorterDuff.Mode.SrcIn);
        private Canvas canvasB = new Canvas();
        /// <summary>
        /// Offscreen target for the circular avatar, sized like ContactView.profileImagePlaceholder
        /// and drawn into through canvasB.
        /// </summary>
        private Bitmap drawBitmap;

        public GarneMex.Messages.Conversation lConversation;
        public GarneMex.Contacts.Contact lContact;
        private Paint _paint;

        public ConversationView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ConversationView(Context context) : base(context)
        {
        }
        public ConversationView(Context context, GarneMex.Messages.Conversation conversation) : base(context)
        {
            lConversation = conversation;
            this.lConversation.InvalidateEvent += Update;
            // Only chat conversations look up a contact, under "extension_" plus OtherPart; SMS
            // rows and failed lookups leave lContact null and show a placeholder.
            if (!lConversation.IsSms && GarneMex.ProgramManager.ContactHandler.UserContactsMap.TryGetValue("extension_" + lConversation.OtherPart, out lContact))
                lContact.InvalidateEvent += Update;
            Initialize(context);
        }

        void Initialize(Context context)
        {
            SetUpImages(context);

            // Layout Params
            var layoutParams = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                                                    ViewGroup.LayoutParams.MatchParent);
            this.LayoutParameters = layoutParams;


            // Paint text sizes are in pixels, so they are scaled by density: 16 at density 2 gives
            // 32 px.
            boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
            boldText.FakeBoldText = true;
            boldText.Color = Color.ParseColor("#3A3A3A");
            
            grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
            grayText.Color = Color.ParseColor("#6A6A6A");

            p.Color = Color.White;

            _paint = new Paint();
            _paint.AntiAlias = true;
            _paint.FakeBoldText = true;
            _paint.TextSize = boldText.TextSize;

            if (imageDic.Count == 0)
            {
                // Placeholders are scaled to 40 dp square, e.g. 80 px at density 2.
                int size = (int)(40 * Context.Resources.DisplayMetrics.Density);
                var t  = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.chat_placeholder);
                imageDic.Add("chat_placeholder", Bitmap.CreateScaledBitmap( t , size, size, true));

                var s = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.sms_placeholder);
                imageDic.Add("sms_placeholder", Bitmap.CreateScaledBitmap(s, size, size, true));
            }

            photoP.AntiAlias = true;
            photoP.FilterBitmap = true;
            photoP.Dither = true;
            photoP.Color = Color.ParseColor("#FFFFFF");

            drawBitmap = Bitmap.CreateBitmap(PeldaTro.CustomViews.Implementations.ContactView.profileImagePlaceholder.Width, PeldaTro.CustomViews.Implementations.ContactView.profileImagePlaceholder.Height, Bitmap.Config.Argb8888);
            canvasB.SetBitmap(drawBitmap);
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            if(lConversation != null)
            {
                var image = lConversation.IsSms ? imageDic["sms_placeholder"] : imageDic["chat_placeholder"];

                if(lContact != null && !string.IsNullOrEmpty(lContact.PhotoFileName))
                {
                    // Contact IDs starting with "extension" keep their photos in the user photo
                    // folder, all others in the phonebook folder.
                    GarneMex.MainHandler.ImageFolder type = lContact.ID.StartsWith("extension") ? GarneMex.MainHandler.ImageFolder.userphoto : GarneMex.MainHandler.ImageFolder.phonebookphoto;

                    // Three stages: a missing file is queued for download, a file not yet loaded
                    // is cached through ThreadHandler, and only a loaded Bitmap is drawn; the
                    // first two keep the placeholder for this frame.
                    if (GarneMex.ProgramManager.MainHandler.ImageExists(type, lContact.PhotoFileName) == false)
                        GarneMex.ProgramManager.ImageWorker.QueueImageDownload(lContact.PhotoFileName);
                    else if(lContact.ListImage == null)
                        GarneMex.ProgramManager.ThreadHandler.QueueAction(() => 
                        {
                            GarneMex.ProgramManager.ContactHandler.CacheContactImage(lContact);
                        });
                    else if(lContact.ListImage.GetType() == typeof(Bitmap))
                    {
                        Bitmap image2 = (Bitmap)lContact.ListImage;
                        // Circle mask: the white circle is drawn normally, then SrcIn keeps only
                        // the photo pixels inside it, centred at half the photo's width on both
                        // axes.
                        photoP.SetXfermode(srcOver);
                        image = drawBitmap;
                        canvasB.DrawCircle(image2.Width / 2, image2.Width / 2, image2.Width / 2, photoP);
                        photoP.SetXfermode(srcIn);
                        canvasB.DrawBitmap(image2, 0, 0, photoP);
                    }
                }

                float leftPadding = 11 * Context.Resources.DisplayMetrics.Density;
                canvas.DrawBitmap( image, leftPadding, (Height - image.Height) / 2, p);

                // Text starts one padding past the avatar: at density 2 with an 80 px avatar, 22 *
                // 2 + 80 = 124 px.
                int titlePosition = (int)(leftPadding * 2 + image.Width);

                string title = string.IsNullOrEmpty(lConversation.Name) ? lConversation.OtherPart : lConversation.Name;
                // Uses the last message time, falling back to the creation time when
                // LastMessageEpoch is zero or less.
                string timeStr = GarneMex.ProgramManager.DateFormatter.SmartFormat(lConversation.LastMessageEpoch > 0 ? lConversation.LastMessageEpoch : lConversation.Created);
                float timeStrWidth = grayText.MeasureText(timeStr);

                string desc = Context.Resources.GetString(Resource.String.chat_noMessages);
                string convType = lConversation.IsSms ? "SMS" : "CHAT";
                float convTypeWidth = grayText.MeasureText(convType);
                GarneMex.Messages.Message lastM = lConversation.GetLastMessage();
                if (lastM != null)
                    desc = (!lastM.Incoming ? Context.Resources.GetString (Resource.String.chat_you) + ": " : "") + lastM.MessageText;

                // Each line is cut with an ellipsis to leave room for the right-aligned text
                // beside it; a null result falls back to the full string.
                var titleEllpsized = TextUtils.Ellipsize(title, boldText, Width - (leftPadding * 2 + timeStrWidth), TextUtils.TruncateAt.End);
                var descEllpsized = TextUtils.Ellipsize(desc, boldText, Width - (leftPadding * 4 + convTypeWidth), TextUtils.TruncateAt.End);

                if (titleEllpsized == null)
                    titleEllpsized = title;
                if (descEllpsized == null)
                    descEllpsized = desc;

                // Baselines sit 21 dp and 39 dp from the top; the right-hand texts end one padding
                // from the edge, e.g. 720 - (100 + 22) = 598.
                canvas.DrawText(titleEllpsized, titlePosition, 21 * Context.Resources.DisplayMetrics.Density, boldText);

                canvas.DrawText(timeStr, this.Width - (timeStrWidth + leftPadding), 21 * Context.Resources.DisplayMetrics.Density, grayText);
                canvas.DrawText(descEllpsized, titlePosition, 39 * Context.Resources.DisplayMetrics.Density, grayText);

                canvas.DrawText(convType, this.Width - (convTypeWidth + leftPadding), 39 * Context.Resources.DisplayMetrics.Density, grayText);
            }
            else
            {
                // Without a conversation only the base drawing happens and a warning goes to the
                // console.
                Console.WriteLine("WARNING: Missing case object in ConversationView");
            }
        }

        public static void SetUpImages(Context context)
        {
        }

        public override void OnClick(Context context)
        {
            // Opens the messages popup for the other party, passing OtherPart for both of its
            // first two arguments.
            GarneMex.ProgramManager.PageMessages.SetMessagesPopup(lConversation.OtherPart, lConversation.OtherPart, lConversation.IsSms);
        }

        public void Update(EventArgs args)
        {
            // PostInvalidate may be called from any thread, so the model events need not arrive on
            // the UI thread.
            this.PostInvalidate();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribing stops the conversation and contact from calling into this disposed
            // view.
            if(lConversation != null)
                this.lConversation.InvalidateEvent -= Update;
            if (lContact != null)
                lContact.InvalidateEvent -= Update;
        }
    }
}
