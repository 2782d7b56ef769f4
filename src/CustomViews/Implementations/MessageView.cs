/*
 * Shows one chat message as a bubble row. Incoming messages sit on the left in gray with the
 * sender's photo before them, and outgoing ones sit on the right in blue with a status icon and
 * the photo after them. The constructor hooks Update to the message's InvalidateEvent and, when a
 * contact applies, to that contact's as well. Update resolves the photo, then applies text,
 * colours, alignment rules and child order inside MainHandler.Run. A long press opens a one-item
 * dialog that copies the text, and ImageViewCircle draws the photo clipped to a circle.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Content.PM;
using Android.Net;
using Android.Util;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Android.OS;
using PeldaTro.GraphicObjects;

namespace PeldaTro.CustomViews.Implementations
{
    public sealed class MessageView : RelativeLayout
    {
        public GarneMex.Messages.Message lMessage;
        public GarneMex.Contacts.Contact lContact;

        AlertDialog.Builder builder;
        AlertDialog alert;
        LinearLayout contentWrapper;
        LinearLayout messageTextWrap;
        LinearLayout authorWrap;
        RelativeLayout messageCont;
        RelativeLayout leftArrowCont;
        RelativeLayout rightArrowCont;
        RelativeLayout authorCont;
        TextView messageTextView;
        TextView authorTextView;
        ChatTriangleShapeView leftArrow;
        ChatTriangleShapeView rightArrow;
        Color blueBg;
        Color grayBg;
        ImageView statusImage;
        ImageViewCircle photoImage;

        int padding;
        int arrowWidth;

        public MessageView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public MessageView(Context context) : base(context)
        {
        }
        public MessageView(Context context, GarneMex.Messages.Message message) : base(context)
        {
            lMessage = message;
            lMessage.InvalidateEvent += Update;
            // Incoming SMS messages get no contact; incoming chat messages look up "extension_"
            // plus OtherPart, and outgoing ones use the user's own contact. A failed lookup leaves
            // lContact null, so no contact subscription is made.
            if (!(lMessage.IsSms && lMessage.Incoming))
            {
                if (lMessage.Incoming) GarneMex.ProgramManager.ContactHandler.UserContactsMap.TryGetValue("extension_" + lMessage.OtherPart, out lContact);
                else lContact = GarneMex.ProgramManager.ContactHandler.MyContact;
                if (lContact != null) lContact.InvalidateEvent += Update;
            }
            Initialize(context);
        }

        void Initialize(Context context)
        {
            blueBg = Color.ParseColor("#3fa9f5");
            grayBg = Color.ParseColor("#E7E7E7");

            // Arrow width and general padding are 10 dp, e.g. 20 px at density 2.
            arrowWidth = (int)(10 * context.Resources.DisplayMetrics.Density);

            // Layout Params
            var layoutParams = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                                                    ViewGroup.LayoutParams.MatchParent);
            this.LayoutParameters = layoutParams;

            padding = (int)(10 * context.Resources.DisplayMetrics.Density);
            this.SetPadding(0, padding, 0, padding);
            this.SetBackgroundColor(Color.Gray);

            // Image View
            photoImage = new ImageViewCircle(context);
            // 35 dp square photo, bottom-aligned within the horizontal bubble row.
            var vp1 = new LinearLayout.LayoutParams((int)(35 * context.Resources.DisplayMetrics.Density), (int)(35 * context.Resources.DisplayMetrics.Density)) { Gravity = GravityFlags.Bottom };
            photoImage.LayoutParameters = vp1;
            photoImage.SetImageResource(Resource.Drawable.ContactPlaceholder);


            // Both arrows are built once; Update shows only the one on the bubble's side, each
            // coloured like that side's bubble.
            leftArrow = new ChatTriangleShapeView(context);
            leftArrow.paint.Color = grayBg;
            var lp1 = new RelativeLayout.LayoutParams(arrowWidth, (int)(10 * context.Resources.DisplayMetrics.Density));
            lp1.AddRule(LayoutRules.AlignParentBottom);
            leftArrow.LayoutParameters = lp1;

            rightArrow = new ChatTriangleShapeView(context);
            rightArrow.PointingLeft = false;
            rightArrow.paint.Color = blueBg;
            var lp2 = new RelativeLayout.LayoutParams(arrowWidth, (int)(10 * context.Resources.DisplayMetrics.Density));
            lp2.AddRule(LayoutRules.AlignParentBottom);
            rightArrow.LayoutParameters = lp2;

            // Left Arrow
            leftArrowCont = new RelativeLayout(context);
            // Arrow containers fill the row's height and their arrows align to the container
            // bottom, so the arrow sits at the bubble's lower edge.
            var lp3 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            leftArrowCont.LayoutParameters = lp3;

            // Right Arrow
            rightArrowCont = new RelativeLayout(context);
            var lp4 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            rightArrowCont.LayoutParameters = lp4;

            // Message Text
            messageTextView = new TextView(context);
            // Weight 1 lets the text take the space left between the arrows and the photo.
            var lp5 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1f);
            messageTextView.LayoutParameters = lp5;
            messageTextView.SetPadding(padding, padding, padding, padding);

            // Message Text Wrap
            messageTextWrap = new LinearLayout(context);
            // Unqualified LayoutParams resolves to RelativeLayout.LayoutParams because this class
            // derives from RelativeLayout; Update casts it to that type to toggle alignment.
            var lp6 = new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            messageTextWrap.LayoutParameters = lp6;
            messageTextWrap.Orientation = Android.Widget.Orientation.Horizontal;

            // Message Cont
            messageCont = new RelativeLayout(context);
            var lp7 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            messageCont.LayoutParameters = lp7;

            // Author Text
            authorTextView = new TextView(context);
            var lp8 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1f);
            authorTextView.LayoutParameters = lp8;
            authorTextView.SetTextColor(Color.LightGray);
            // TextView.TextSize is in sp, so at density 2 this is 8 sp.
            authorTextView.TextSize = (int)(4 * context.Resources.DisplayMetrics.Density);
            authorTextView.SetSingleLine(true);
            authorTextView.SetPadding(arrowWidth, 0, 0, 0);

            // Author Cont
            authorCont = new RelativeLayout(context);
            var lp9 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            authorCont.LayoutParameters = lp9;

            // Content wrap
            contentWrapper = new LinearLayout(context);
            contentWrapper.Orientation = Android.Widget.Orientation.Vertical;
            // Starts right-aligned; Update clears or re-adds this rule for each message direction.
            var lpa = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            lpa.AddRule(LayoutRules.AlignParentRight);
            contentWrapper.LayoutParameters = lpa;

            // Status Image
            statusImage = new ImageView(context);
            var lpc = new LinearLayout.LayoutParams((int)(15 * context.Resources.DisplayMetrics.Density), (int)(13 * context.Resources.DisplayMetrics.Density));
            lpc.RightMargin = (int)(5 * context.Resources.DisplayMetrics.Density);
            statusImage.LayoutParameters = lpc;
            // Initial icon only; Update picks the real status icon for outgoing messages and hides
            // the image for incoming ones.
            statusImage.SetImageResource(Resource.Drawable.failed_message_icon);

            // Author Wrap
            authorWrap = new LinearLayout(context);
            var lpb = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            authorWrap.LayoutParameters = lpb;
            authorWrap.Orientation = Android.Widget.Orientation.Horizontal;
            authorWrap.SetGravity(GravityFlags.CenterVertical);

            // add children
            leftArrowCont.AddView(leftArrow);
            rightArrowCont.AddView(rightArrow);
            messageTextWrap.AddView(leftArrowCont);
            messageTextWrap.AddView(messageTextView);
            messageTextWrap.AddView(rightArrowCont);
            messageCont.AddView(messageTextWrap);
            authorWrap.AddView(statusImage);
            authorWrap.AddView(authorTextView);
            authorCont.AddView(authorWrap);
            contentWrapper.AddView(messageCont);
            contentWrapper.AddView(authorCont);
            this.AddView(contentWrapper);

            // Fill the views once now; later refreshes come from the subscribed InvalidateEvents.
            Update(null);

            LongClick += (object s, LongClickEventArgs e) => {
                openActionSheet(context);
            };

        }

        public void Update(EventArgs args)
        {
            // With no message the views keep their current content.
            if(lMessage == null)
            {
                return;
            }
            // The photo is resolved before posting; only a loaded Bitmap is used, otherwise a
            // download or caching is queued and the placeholder shows until a later Update.
            Bitmap photoBitmap = null;

            if(lContact != null && string.IsNullOrEmpty(lContact.PhotoFileName) == false)
            {
                // Same folder rule as ConversationView: "extension" IDs use the user photo folder,
                // others the phonebook folder.
                GarneMex.MainHandler.ImageFolder type = lContact.ID.StartsWith("extension") ? GarneMex.MainHandler.ImageFolder.userphoto : GarneMex.MainHandler.ImageFolder.phonebookphoto;

                if (GarneMex.ProgramManager.MainHandler.ImageExists(type, lContact.PhotoFileName) == false)
                    GarneMex.ProgramManager.ImageWorker.QueueImageDownload(lContact.PhotoFileName);
                else if (lContact.ListImage == null)
                    GarneMex.ProgramManager.ThreadHandler.QueueAction(() =>
                    {
                        GarneMex.ProgramManager.ContactHandler.CacheContactImage(lContact);
                    });
                else if (lContact.ListImage.GetType() == typeof(Bitmap))
                {
                    photoBitmap = (Bitmap)lContact.ListImage;
                }
            }

            // All view changes happen inside the action handed to MainHandler.Run; photoBitmap is
            // captured from above.
            GarneMex.ProgramManager.MainHandler.Run(() =>
            {
                GarneMex.Messages.Conversation conversation = null;

                // Incoming messages are labelled with the conversation Title when the conversation
                // is found, else with OtherPart; outgoing ones show only the formatted creation
                // time.
                if(GarneMex.ProgramManager.MessageHandler.ConversationMap.TryGetValue(lMessage.UniqueConvesationId, out conversation))
                {
                    authorTextView.Text = (lMessage.Incoming ? conversation.Title + ", " : "") + GarneMex.ProgramManager.DateFormatter.SmartFormat(lMessage.Created);
                }
                else
                    authorTextView.Text = (lMessage.Incoming ? lMessage.OtherPart + ", " : "") + GarneMex.ProgramManager.DateFormatter.SmartFormat(lMessage.Created);
                messageTextView.Text = lMessage.MessageText;

                // Update params
                var p1 = (RelativeLayout.LayoutParams)contentWrapper.LayoutParameters;
                var p2 = (RelativeLayout.LayoutParams)messageTextWrap.LayoutParameters;
                var p3 = (RelativeLayout.LayoutParams)authorWrap.LayoutParameters;

                if (lMessage.Incoming)
                {
                    messageTextView.SetTextColor(Color.Black);
                    messageTextView.SetBackgroundColor(grayBg);
                    // AddRule with anchor 0 clears AlignParentRight, so the wrappers fall back to
                    // the left edge.
                    p1.AddRule(LayoutRules.AlignParentRight, 0);
                    p2.AddRule(LayoutRules.AlignParentRight, 0);
                    p3.AddRule(LayoutRules.AlignParentRight, 0);
                    // Four paddings on the far side keep a gap opposite the bubble: with 20 px
                    // padding, 80 px on the right.
                    this.SetPadding(padding, padding, padding * 4, padding);
                    rightArrowCont.Visibility = ViewStates.Gone;
                    leftArrowCont.Visibility = ViewStates.Visible;
                    authorTextView.SetPadding(arrowWidth, 0, 0, 0);
                    statusImage.Visibility = ViewStates.Gone;
                    // RemoveView comes first because a view that already has a parent cannot be
                    // added again; index 0 puts the photo before the left arrow.
                    messageTextWrap.RemoveView(photoImage);
                    messageTextWrap.AddView(photoImage, 0);
                }
                else
                {
                    messageTextView.SetTextColor(Color.White);
                    messageTextView.SetBackgroundColor(blueBg);
                    p1.AddRule(LayoutRules.AlignParentRight);
                    p2.AddRule(LayoutRules.AlignParentRight);
                    p3.AddRule(LayoutRules.AlignParentRight);
                    this.SetPadding(padding * 4, padding, padding, padding);
                    leftArrowCont.Visibility = ViewStates.Gone;
                    rightArrowCont.Visibility = ViewStates.Visible;
                    authorTextView.SetPadding(0, 0, arrowWidth, 0);

                    // An Error string takes priority, then Delivered above 0 shows the accept
                    // icon, otherwise the success icon.
                    if(!string.IsNullOrEmpty(lMessage.Error))
                        statusImage.SetImageResource(Resource.Drawable.failed_message_icon);
                    else
                    {
                        if(lMessage.Delivered > 0)
                            statusImage.SetImageResource(Resource.Drawable.accept_message_icon);
                        else
                            statusImage.SetImageResource(Resource.Drawable.success_message_icon);
                    }
                    statusImage.Visibility = ViewStates.Visible;
                    messageTextWrap.RemoveView(photoImage);
                    // Appended last, so the photo follows the right arrow.
                    messageTextWrap.AddView(photoImage);
                }

                // The placeholder resource is set whenever no loaded bitmap was found, which also
                // replaces any photo shown for a previous message.
                if(photoBitmap != null)
                    photoImage.SetImageBitmap(photoBitmap);
                else
                    photoImage.SetImageResource(Resource.Drawable.ContactPlaceholder);
            });

        }

        private void openActionSheet(Context context)
        {
            // Actions are matched by comparing the tapped label with the same localized key, so
            // the list order does not matter.
            List<string> btns = new List<string> { GarneMex.ProgramManager.MainHandler.GetStringByKeyName("copy_text") };
            if(btns.Count == 0)
                return;
            // The light device-default theme is applied only to this dialog through the wrapper
            // context.
            builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetItems(btns.ToArray(), (object sender, DialogClickEventArgs e) => 
                {
                    if(e.Which < btns.Count)
                    {
                        int index = e.Which;
                        if (btns[index] == GarneMex.ProgramManager.MainHandler.GetStringByKeyName("copy_text"))
                        {
                            ClipboardManager clipboard = (ClipboardManager)this.Context.GetSystemService(Context.ClipboardService);
                            // The clip's label is the message Id and its content the message text.
                            ClipData clip = ClipData.NewPlainText(lMessage.Id.ToString(), lMessage.MessageText);
                            clipboard.PrimaryClip = clip;
                        }
                    }
                });
            // Cancel has an empty handler; the negative button still closes the dialog.
            builder.SetNegativeButton(Resource.String.cancel, (object sender, DialogClickEventArgs e) =>
                {
                });
            // builder and alert are kept in fields so CloseActionSheet can dismiss the most recent
            // dialog.
            alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Does nothing until openActionSheet has built a dialog; after that it dismisses the
        /// latest one.
        /// </summary>
        public void CloseActionSheet()
        {
            if(builder != null)
                alert.Dismiss();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribing stops the message and contact from calling Update on this disposed
            // view.
            if(lMessage != null)
                lMessage.InvalidateEvent -= Update;
            if (lContact != null)
                lContact.InvalidateEvent -= Update;
        }
    }

    /// <summary>
    /// Draws its bitmap drawable scaled to the view and clipped to a circle. Each OnDraw allocates
    /// a target bitmap of the canvas size, draws a white circle, and draws the scaled image with
    /// SrcIn so only pixels inside the circle remain. It then copies the result to the canvas.
    /// </summary>
    public class ImageViewCircle : ImageView
    {
        private Paint photoP = new Paint();
        private PorterDuffXfermode srcOver = new PorterDuffXfermode(PorterDuff.Mode.SrcOver);
        private PorterDuffXfermode srcIn = new PorterDuffXfermode(PorterDuff.Mode.SrcIn);
        private Canvas canvasB = new Canvas();
        private Bitmap drawBitmap;

        public ImageViewCircle(Context context) : base(context)
        {
            Initialize();
        }
        public ImageViewCircle(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Initialize();
        }
        public ImageViewCircle(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }
        public ImageViewCircle(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {
            // One paint serves both the circle and image passes; only its transfer mode changes
            // between them.
            photoP.AntiAlias = true;
            photoP.FilterBitmap = true;
            photoP.Dither = true;
            photoP.Color = Color.ParseColor("#FFFFFF");
        }

		protected override void OnDraw(Canvas canvas)
		{
			drawBitmap = Bitmap.CreateBitmap(canvas.Width, canvas.Height, Bitmap.Config.Argb8888);
			canvasB.SetBitmap(drawBitmap);

            // Requires a BitmapDrawable; any other drawable type makes this cast throw.
            Bitmap aBitmap = ((BitmapDrawable)Drawable).Bitmap;
            // Stretched to the canvas without filtering; for a 35 dp view at density 2 that is 70
            // x 70 px, giving a circle centred at (35, 35) with radius 35.
            aBitmap = Bitmap.CreateScaledBitmap(aBitmap, canvas.Width, canvas.Height, false);

            photoP.SetXfermode(srcOver);
            canvasB.DrawCircle(aBitmap.Width / 2, aBitmap.Width / 2, aBitmap.Width / 2, photoP);

            photoP.SetXfermode(srcIn);
            canvasB.DrawBitmap(aBitmap, 0, 0, photoP);

            // base.OnDraw is not called, so only the masked bitmap appears.
            canvas.DrawBitmap( drawBitmap, 0, 0, null );
		}
	}
}
