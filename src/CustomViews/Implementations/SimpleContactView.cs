/*
 * Draws a 65dp contact row. A photo, circle-cropped, or the ContactView placeholder sits on the
 * left, and the bold contact name, cut with an ellipsis, sits beside it. An optional gray Value
 * line goes below the name. When the photo is not ready, Draw queues a download or a cache job and
 * shows the placeholder for now. Redraws are driven by the contact's InvalidateEvent calling
 * Update, which is subscribed in the contact constructor and removed in Dispose.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using PeldaTro.CustomViews;
using GarneMex;
using GarneMex.Contacts;
using Console = System.Console;
using MainHandler = GarneMex.MainHandler;

namespace PeldaTro.CustomViews.Implementations
{
    /// <summary>
    /// Overload of the SimpleTextView that displays a contact's image, and their name, as the button display
    /// </summary>
    public sealed class SimpleContactView : DropDownListViewButton
    {
        public Contact contact;
        public string Value;
        public static Bitmap profileImagePlaceholder = null;
        public Bitmap profileImage = null;

        /// <summary>
        /// An offscreen bitmap the size of ContactView.profileImagePlaceholder; canvasB draws into
        /// it, and it receives the circle-cropped photo.
        /// </summary>
        private Bitmap drawBitmap = null;

        private Paint photoP = new Paint();
        /// <summary>
        /// SrcOver paints a solid circle first; SrcIn then keeps photo pixels only where that
        /// circle was painted.
        /// </summary>
        private Xfermode srcOver = new PorterDuffXfermode(PorterDuff.Mode.SrcOver);
        private Xfermode srcIn = new PorterDuffXfermode(PorterDuff.Mode.SrcIn);
        private Canvas canvasB = new Canvas();

        public SimpleContactView(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public SimpleContactView(Context context) : base(context) 
        {
            Initialize(context);
        }

        public SimpleContactView(Context context, Contact contact, string value) : base(context)
        {
            Initialize(context);
            this.contact = contact;
            this.Value = value;

            // Only this constructor subscribes, so contact changes trigger a redraw only for views
            // built with a contact.
            contact.InvalidateEvent += Update;
        }

        private void Initialize(Context context)
        {
            // Full width, 65dp high.
            AbsListView.LayoutParams p = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(65 * Context.Resources.DisplayMetrics.Density));
            LayoutParameters = p;

            boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
            boldText.FakeBoldText = true;
            boldText.Color = Color.ParseColor("#3A3A3A");

            grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;

            this.p.Color = Color.White;

            photoP.AntiAlias = true;
            photoP.FilterBitmap = true;
            photoP.Dither = true;
            photoP.Color = Color.ParseColor("#FFFFFF");

            // Reads ContactView.profileImagePlaceholder's size, so that bitmap must be set before
            // any view runs Initialize.
            drawBitmap = Bitmap.CreateBitmap(ContactView.profileImagePlaceholder.Width, ContactView.profileImagePlaceholder.Height, Bitmap.Config.Argb8888);
            canvasB.SetBitmap(drawBitmap);
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            if (contact != null)
            {
                Bitmap useBitmap = ContactView.profileImagePlaceholder;
                // Despite its name, this 11dp value is the photo's left offset and the text
                // margin, not the photo size.
                int imageSize = (int)(11 * Context.Resources.DisplayMetrics.Density);
                int horizontalMargin = imageSize;
                int drawY;


                #region Photo loading

                if (!string.IsNullOrEmpty(contact.PhotoFileName))
                {
                    // IDs starting with "extension" use the userphoto folder; all others use
                    // phonebookphoto.
                    var folder = contact.ID.StartsWith("extension") ? MainHandler.ImageFolder.userphoto : MainHandler.ImageFolder.phonebookphoto;
                    if (!ProgramManager.MainHandler.ImageExists(folder, contact.PhotoFileName))
                    {
                        // Only queues the download; this pass keeps the placeholder.
                        ProgramManager.ImageWorker.QueueImageDownload(contact.PhotoFileName);
                    }
                    else
                    {
                        if (contact.ListImage == null)
                        {
                            // Caching runs on the ThreadHandler queue; the placeholder shows until
                            // ListImage is set and the view is drawn again.
                            ProgramManager.ThreadHandler.QueueAction(() => ProgramManager.ContactHandler.CacheContactImage(contact));
                        }
                        else if (contact.ListImage.GetType() == typeof(Android.Graphics.Bitmap))
                        {
                            var bitmap = (Bitmap)contact.ListImage;
                            photoP.SetXfermode(srcOver);
                            useBitmap = drawBitmap;
                            // Centre and radius come from the photo width, e.g. a 96px-wide photo
                            // gives centre (48,48) and radius 48; the composite is redone on every
                            // Draw.
                            canvasB.DrawCircle(bitmap.Width / 2, bitmap.Width / 2, bitmap.Width / 2, photoP);
                            photoP.SetXfermode(srcIn);
                            canvasB.DrawBitmap(bitmap, 0, 0, photoP);
                        }
                    }
                }

                #endregion

                // x is the 11dp margin; y centres the bitmap in the row height.
                canvas.DrawBitmap(useBitmap, imageSize, (Height - useBitmap.Height) / 2, this.p);

                // Text starts after two margins plus the bitmap, e.g. at density 2 with a 100px
                // bitmap: 22*2 + 100 = 144.
                int textStartX = horizontalMargin * 2 + useBitmap.Width;
                // With a Value, the gray line sits at a 39dp baseline and the name moves up to
                // 21dp; without one, the name is centred at 31dp.
                if (!string.IsNullOrEmpty(Value))
                {
                    canvas.DrawText(this.Value, textStartX, (int)(39 * Context.Resources.DisplayMetrics.Density), grayText);
                    drawY = (int)(21 * Context.Resources.DisplayMetrics.Density);
                }
                else
                {
                    drawY = (int)(31 * Context.Resources.DisplayMetrics.Density);
                }

                // Cuts the name to the width left of textStartX; a null result falls back to the
                // full name.
                string displayName = TextUtils.Ellipsize(contact.Name, boldText, (Width - textStartX), TextUtils.TruncateAt.End);
                string drawName = displayName == null ? contact.Name : displayName;
                canvas.DrawText(drawName, textStartX, drawY, boldText);
            }
            else
            {
                // Without a contact, only the base view is drawn.
                Console.WriteLine("WARNING: Missing contact object in SimpleContactView");
            }
        }

        /// <summary>
        /// The empty override makes tapping this row do nothing.
        /// </summary>
        public override void OnClick(Context context)
        {
        }

        public void Update(EventArgs args)
        {
            // PostInvalidate allows the contact event to be raised from a non-UI thread.
            PostInvalidate();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (contact != null)
            {
                // Unsubscribing stops the contact's event from keeping a reference to this
                // disposed view.
                contact.InvalidateEvent -= Update;
            }
        }
    }
}
