/*
 * Draws a row for a contact from the device's phone book: a circular photo or the shared
 * placeholder, the name shortened to fit before a right arrow icon, and a fixed "mobile contact"
 * caption. A tap calls the contact's number, or offers blind or attended transfer during a
 * transfer. The row uses ContactView's static placeholder for its size and as the fallback image,
 * so a ContactView has to initialize those static values before the first PhoneContactView is
 * built.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using solvelor.PeldaTro;
using GarneMex;
using GarneMex.Contacts;

namespace PeldaTro.CustomViews.Implementations
{
	public class PhoneContactView : DropDownListViewButton
	{
		/// <summary>
		/// A shared arrow icon, 20 dp square, created by the first instance.
		/// </summary>
		public static Bitmap Icon = null;
		public PhoneContact PContact = null;
		private Bitmap drawBitmap;
		private Paint photoP = new Paint();
		private Xfermode srcOver = new PorterDuffXfermode(PorterDuff.Mode.SrcOver);
		private Xfermode srcIn = new PorterDuffXfermode(PorterDuff.Mode.SrcIn);
		private Canvas canvasB = new Canvas();
		
		public PhoneContactView(IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public PhoneContactView(Context context, PhoneContact pContact) : base (context)
		{
			Initialize(pContact);
			PContact = pContact;
			
			// An InvalidateEvent from the phone contact redraws the row through Update.
			pContact.InvalidateEvent += Update;
		}
		
		private void Initialize(PhoneContact pContact)
		{
			if (Icon == null)
			{
				int iconSize = (int)(20 * Context.Resources.DisplayMetrics.Density);
				Icon = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.arrowright2), iconSize, iconSize, true);
			}
			
			PContact = pContact;
			
			Android.Widget.AbsListView.LayoutParams tparams = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(65 * Context.Resources.DisplayMetrics.Density));
			this.LayoutParameters = tparams;
			
			boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
			boldText.FakeBoldText = true;
			grayText.TextSize = 15 * Context.Resources.DisplayMetrics.Density;

			grayText.Color = Color.ParseColor("#6A6A6A");
			boldText.Color = Color.ParseColor("#3A3A3A");


			p.Color = Color.White;
			
			photoP.AntiAlias = true;
		    photoP.FilterBitmap = true;
		    photoP.Dither = true;
		    photoP.Color = Color.ParseColor("#FFFFFF");
		    
			// Create a bitmap 
			drawBitmap = Bitmap.CreateBitmap(ContactView.profileImagePlaceholder.Width, ContactView.profileImagePlaceholder.Height, Bitmap.Config.Argb8888);
        
			// drawBitmap has the placeholder's size, so a rounded photo takes up exactly the
			// placeholder's space.
			canvasB.SetBitmap(drawBitmap);
		}
		
		
		
		
		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			if (PContact != null)
			{
				Bitmap profilePic = ContactView.profileImagePlaceholder;

				// Check for a profile image
				if (!string.IsNullOrEmpty(PContact.ThumbUri))
				{
					// If no low-resolution image is cached yet, caching is queued, and the
					// callback skips contacts whose ThumbUri changed in the meantime. The
					// placeholder is drawn until then.
					if (PContact.LowResImage == null)
						ProgramManager.ImageWorker.QueueImageCache(PContact.ThumbUri, (string filename) =>
						                                           {
						                                           	if (PContact.ThumbUri == filename)
						                                           		ProgramManager.ContactHandler.CacheContactImage(PContact);
						                                           }
						                                          );
					else
					{
						// A Bitmap image is masked to a circle: the circle is drawn with SrcOver,
						// then the photo with SrcIn keeps only the pixels inside it.
						if (typeof(Bitmap) == PContact.LowResImage.GetType())
						{
							Bitmap roundBitmap = (Bitmap)PContact.LowResImage;
							
							photoP.SetXfermode(srcOver);
	                        profilePic = drawBitmap;
	                        canvasB.DrawCircle((int)roundBitmap.Width / 2, (int)roundBitmap.Width / 2, (int)roundBitmap.Width / 2, photoP);

        	                photoP.SetXfermode(srcIn);
	                        canvasB.DrawBitmap(roundBitmap, 0, 0, photoP);
						}
					}
				}
				
				// Profile pic
				int xPos = (int)(11 * Context.Resources.DisplayMetrics.Density);
				
				// Profile pic + margin
				int textMargin = xPos * 2 + ContactView.profileImagePlaceholder.Width;
				
				// This is the arrow icon's left edge, 10 dp in from the right. E.g. width 720,
				// density 2, 40 px icon: 720 - 40 - 20 = 660.
				int endMargin = (int)(Width - Icon.Width - 10 * Context.Resources.DisplayMetrics.Density);
				
				// Vertical centering uses the placeholder's height, which equals drawBitmap's
				// height.
				canvas.DrawBitmap(profilePic, xPos, (Height - ContactView.profileImagePlaceholder.Height) / 2, null);
				
				// The name width is endMargin - xPos - textMargin. With xPos 22 and textMargin
				// 22*2 + 80 = 124, this gives 660 - 22 - 124 = 514 px, leaving an extra xPos of
				// space before the arrow.
				string ellipsizedString = TextUtils.Ellipsize(PContact.DisplayName, boldText, endMargin - xPos - textMargin, TextUtils.TruncateAt.End);
				canvas.DrawText((ellipsizedString == null) ? PContact.DisplayName : ellipsizedString, textMargin, 21 * Context.Resources.DisplayMetrics.Density, boldText);
				canvas.DrawBitmap(Icon, endMargin, Height / 2 - Icon.Height / 2f, p);	
				
				canvas.DrawText(ProgramManager.MainHandler.GetStringByKeyName("mobile_contact"), textMargin, 39 * Context.Resources.DisplayMetrics.Density, grayText);
				
			}
			else
				Console.WriteLine("WARNING: Missing PhoneContact object in PhoneContactView");
		}

		public override void OnClick(Context context)
		{
			if (PContact != null)
			{
				// In transfer mode, the transfer sheet opens instead of a call.
				if (ProgramManager.InTransferMode != null)
				{
					openActionSheet(context);
					return;
				}
				ProgramManager.CallHandler.CallNumber(PContact.Number);
			}
			else
				Console.WriteLine("WARNING: Missing PhoneContact object in PhoneContactView. RELOAD phonecontacts??");
		}
		
		private void openActionSheet(Context context)
		{
			var dialog = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeHoloLightDialog));
			string number = PContact.Number;
			dialog.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("transfer_to") + " " + number);
			string[] items = { context.GetString(Resource.String.contact_call_transfer_response)
				, context.GetString(Resource.String.contact_call_attend_response)};

			dialog.SetItems(items, (sender, e) =>
				{
					// A selection made after the transfer has ended does nothing.
					if (ProgramManager.InTransferMode == null)
						return;
					
					if (e.Which < items.Length)
					{
						if (items[e.Which] == context.GetString(Resource.String.contact_call_transfer_response))
						{
							ProgramManager.CallHandler.MakeTransfer(number);
							return;
						}
						if (items[e.Which] == context.GetString(Resource.String.contact_call_attend_response))
						{
							ProgramManager.CallHandler.AttendNumber(number);
							return;
						}
					}
				});

			dialog.SetNegativeButton(Resource.String.cancel, (sender, e) =>
				{
	
					return;
				});

			dialog.Show();
		}
		
		/// <summary>
		/// PostInvalidate lets the redraw be requested from any thread.
		/// </summary>
		public void Update(EventArgs args)
		{
			this.PostInvalidate();
		}
	}
}
