/*
 * Draws one contact row in a contact or queue list. The row shows a circular profile photo or
 * placeholder, the name shortened to fit, the extension in gray after it, a status icon and
 * optional notice icon on the right, and a status line below. The status icons, colors and
 * placeholder are static and built by the first instance, so later rows and PhoneContactView reuse
 * them. Photos are fetched lazily from Draw through ProgramManager's image worker, and the
 * contact's InvalidateEvent triggers a redraw. A tap calls the contact, opens a transfer sheet
 * during a transfer, or opens a queue-membership sheet in the queues context.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using GarneMex;
using GarneMex.Contacts;
using GarneMex.Calls;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class ContactView : DropDownListViewButton
	{
		/// <summary>
		/// Draw looks up both status dictionaries with contact.Status, so each status a contact can
		/// carry needs a key in them.
		/// </summary>
		public static Dictionary<string, Bitmap> StatusDic = new Dictionary<string, Bitmap>(); //Maps user statuses to icons
		public static Dictionary<string, Color> StatusColors = new Dictionary<string, Color>(); //Maps user statuses to colors
		/// <summary>
		/// Created by the first Initialize call as a 15 dp square.
		/// </summary>
		public static Bitmap noticeImage;
		public static Bitmap profileImagePlaceholder;
		public GarneMex.Contacts.Contact contact;
		/// <summary>
		/// Set to the placeholder in Initialize. Draw uses it only for the photo's size and
		/// position; the image actually drawn is chosen on each draw.
		/// </summary>
		public Bitmap profileImage = null;
		private Paint photoP = new Paint();
		/// <summary>
		/// A per-instance scratch bitmap, the same size as the placeholder, that canvasB paints the
		/// circular photo into. Draw shows it in place of the placeholder once a photo is cached.
		/// </summary>
		private Bitmap drawBitmap;
		private Xfermode srcOver = new PorterDuffXfermode(PorterDuff.Mode.SrcOver);
		private Xfermode srcIn = new PorterDuffXfermode(PorterDuff.Mode.SrcIn);
		private Canvas canvasB = new Canvas();
		/// <summary>
		/// Defaults to contacts, the first enum value, when the two-argument constructor is used.
		/// It decides what a tap does outside transfer mode.
		/// </summary>
		private ContactContext cc;

		public enum ContactContext
		{
			contacts, queues
		}

		public ContactView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public ContactView(Context context) : base(context)
		{
			this.InitStaticValues(context);

		}

		public ContactView(Context context, GarneMex.Contacts.Contact contact) : base(context)
		{
			this.Initialize(context);
			this.contact = contact;
			// Any InvalidateEvent raised by the contact schedules a redraw through Update.
			this.contact.InvalidateEvent += Update;

		}

		public ContactView(Context context, GarneMex.Contacts.Contact contact, ContactContext cc) : this(context, contact)
		{
			this.cc = cc;
		}

		private void InitStaticValues(Context context)
		{
			if (StatusDic.Count == 0)//This only runs once to initialize values that are common to most ContactViews
			{
				// An empty dictionary is the one-time guard. The icons are 15 dp squares, e.g. 30
				// px at density 2.
				int dimensions = (int)(15 * base.Context.Resources.DisplayMetrics.Density);
				StatusDic.Add("available", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_available), dimensions, dimensions, true));
				StatusDic.Add("busy", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_busy), dimensions, dimensions, true));
				StatusDic.Add("offline", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_offline), dimensions, dimensions, true));
				StatusDic.Add("ringing", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_ringing), dimensions, dimensions, true));
				StatusDic.Add("forward", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_forward), dimensions, dimensions, true));
				StatusDic.Add("away", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_engaged), dimensions, dimensions, true));
				StatusDic.Add("away_until", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_engageduntil), dimensions, dimensions, true));
				// The empty key covers contacts with no status and maps them to the error icon.
				StatusDic.Add("", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconstatusbar_error), dimensions, dimensions, true));

				StatusColors.Add("available", Color.ParseColor("#6fbd44"));
				StatusColors.Add("busy", Color.ParseColor("#dd4c4c"));
				StatusColors.Add("offline", Color.ParseColor("#969796"));
				StatusColors.Add("ringing", Color.ParseColor("#e6e360"));
				StatusColors.Add("forward", Color.ParseColor("#93d5db"));
				StatusColors.Add("away", Color.ParseColor("#b980b7"));
				// An empty status uses the same color as offline.
				StatusColors.Add("", Color.ParseColor("#969796"));

				// The placeholder is 40 dp square, e.g. 80 px at density 2. Its size also sets the
				// size of every row's drawBitmap and the text offset after the photo.
				dimensions = (int)(40 * base.Context.Resources.DisplayMetrics.Density);
				profileImagePlaceholder = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconcontact), dimensions, dimensions, true);
			}

		}

		private void Initialize(Context context)
		{
			InitStaticValues(context);

			profileImage = profileImagePlaceholder;

			int dimensions = (int)(15 * base.Context.Resources.DisplayMetrics.Density);
			if (noticeImage == null)
			{
				noticeImage = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconnotice), dimensions, dimensions, true);
			}


			AbsListView.LayoutParams layoutParams = new AbsListView.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, (int)(65 * base.Context.Resources.DisplayMetrics.Density));
			this.LayoutParameters = layoutParams;

			boldText.TextSize = 16 * base.Context.Resources.DisplayMetrics.Density;
			boldText.FakeBoldText = true;
			boldText.Color = Color.ParseColor("#3A3A3A");

			grayText.TextSize = 14 * base.Context.Resources.DisplayMetrics.Density;

			this.LongClick += (object s, LongClickEventArgs e) =>
			{
				if (ProgramManager.InTransferMode != null)
				{
					// During a transfer, a long press transfers straight to the extension, or to
					// the first number if the contact has no extension. Outside transfer mode it
					// does nothing.
					ProgramManager.CallHandler.MakeTransfer(string.IsNullOrEmpty(contact.Extension) ? contact.GetFirstNumber() : contact.Extension);
				}
			};

			p.Color = Color.White;
			this.photoP.AntiAlias = true;
			this.photoP.FilterBitmap = true;
			this.photoP.Dither = true;
			this.photoP.Color = Color.ParseColor("#FFFFFF");

			// ARGB_8888 keeps an alpha channel, which the SrcIn compositing in Draw needs to mask
			// the photo to a circle.
			this.drawBitmap = Bitmap.CreateBitmap(profileImagePlaceholder.Width, profileImagePlaceholder.Height, Bitmap.Config.Argb8888);
			this.canvasB.SetBitmap(drawBitmap);
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);
			if (contact != null)
			{
				// The placeholder is shown until a cached photo is available.
				Bitmap shownImage = profileImagePlaceholder;

				if (!string.IsNullOrEmpty(contact.PhotoFileName))
				{
					GarneMex.MainHandler.ImageFolder folder;
					// IDs that begin with "extension" take their photo from the user photo folder;
					// all others use the phonebook folder.
					if (contact.ID.StartsWith("extension"))
					{
						folder = GarneMex.MainHandler.ImageFolder.userphoto;
					}
					else
					{
						folder = GarneMex.MainHandler.ImageFolder.phonebookphoto;
					}

					// If the file is missing, a download is queued and the placeholder stays for
					// this frame.
					if (!ProgramManager.MainHandler.ImageExists(folder, contact.PhotoFileName))
					{
						ProgramManager.ImageWorker.QueueImageDownload(contact.PhotoFileName);
					}
					else
					{
						// If the file is on disk but not loaded yet, it is queued for loading into
						// the cache. The callback checks the filename again because the contact's
						// photo may have changed while the request waited.
						if (contact.ListImage == null)
						{
							ProgramManager.ImageWorker.QueueImageCache(contact.PhotoFileName, delegate (string filename)
							{
								if (contact.PhotoFileName == filename)
								{
									ProgramManager.ContactHandler.CacheContactImage(contact);
								}
							});
						}
						else
						{
							// Only a Bitmap ListImage is drawn; any other type leaves the
							// placeholder.
							if (typeof(Bitmap) == contact.ListImage.GetType())
							{
								Bitmap tempBitmap = (Bitmap)this.contact.ListImage;

								// The circle is drawn first with SrcOver, then the photo with
								// SrcIn, so only the photo pixels inside the circle remain. The
								// circle is centered at half the photo's width on both axes, with
								// that same radius.
								photoP.SetXfermode(this.srcOver);

								shownImage = this.drawBitmap;
								canvasB.DrawCircle(tempBitmap.Width / 2, tempBitmap.Width / 2, tempBitmap.Width / 2, photoP);
								photoP.SetXfermode(this.srcIn);
								canvasB.DrawBitmap(tempBitmap, 0, 0, photoP);
							}
						}
					}
				}

				//Draw the contact info
				int sideMargin = (int)(11 * base.Context.Resources.DisplayMetrics.Density);
				int mainTextMargin = (int)(21 * base.Context.Resources.DisplayMetrics.Density);
				// This is the status icon's left edge, 5 dp in from the right edge. E.g. width 720
				// px, density 2, 30 px icon: 720 - 30 - 10 = 680.
				int statusOffset = (int)(this.Width - StatusDic[contact.Status].Width - 5 * base.Context.Resources.DisplayMetrics.Density);

				canvas.DrawBitmap(shownImage, sideMargin, (this.Height - profileImage.Height) / 2, p);
				// Text starts after the margin, the photo and another margin. At density 2 with an
				// 80 px placeholder: 22*2 + 80 = 124.
				int staticOffset = sideMargin * 2 + profileImage.Width;
				float extNameMeasure = boldText.MeasureText(contact.Extension);
				// The name gets the width from the text start to the status icon, minus the
				// extension's width, e.g. 680 - 124 - extension width, and is shortened at the
				// end. When Ellipsize returns null, the full name is used.
				string shortenedContactName = Android.Text.TextUtils.Ellipsize(contact.Name, boldText, statusOffset - staticOffset - extNameMeasure, Android.Text.TextUtils.TruncateAt.End);
				string contactName = shortenedContactName != null ? shortenedContactName : contact.Name;
				canvas.DrawText(contactName, staticOffset, mainTextMargin, boldText);

				grayText.Color = Color.ParseColor("#AAAAAA");
				// The extension starts half a side margin after the name: name width + 2.5 margins
				// + photo width equals the name's end plus 5.5 dp, e.g. 11 px at density 2.
				canvas.DrawText(contact.Extension, boldText.MeasureText(contactName) + sideMargin * 2.5f + profileImage.Width, 21 * base.Context.Resources.DisplayMetrics.Density, grayText);

				// This centers the status icon vertically.
				float statusHeight = this.Height / 2 - StatusDic[contact.Status].Height / 2.0f;
				if (contact.Notice != "")
				{
					// With a notice, the notice icon is drawn above the centered position, and the
					// status icon moves down by half the notice height plus 2 dp, so the two
					// stack.
					canvas.DrawBitmap(noticeImage, this.Width - noticeImage.Width - 5 * base.Context.Resources.DisplayMetrics.Density, statusHeight - StatusDic[contact.Status].Height / 2 - 2 * Context.Resources.DisplayMetrics.Density, p);
					statusHeight += noticeImage.Height / 2 + 2 * Context.Resources.DisplayMetrics.Density;
				}
				//This checks to see if the extension is away until something, and then uses a different bitmap if that is the case.
				Bitmap bm = string.IsNullOrEmpty(contact.ReturnTime) ? StatusDic[contact.Status] : StatusDic["away_until"];
				canvas.DrawBitmap(bm, statusOffset, statusHeight, p);

				//Draw Status Message
				grayText.Color = StatusColors[contact.Status];
				// The status line is chosen in this order: forward text with the forward number,
				// then the contact's own StatusText, then a localized string for the status, then
				// a general label for contacts without a status.
				string status = "";
				if (contact.Status.Equals("forward"))
				{
					status = ProgramManager.MainHandler.GetStringByKeyName("forward") + " - " + this.contact.ForwardNumber;
				}
				else if (contact.StatusText.Length > 0)
				{
					status = contact.StatusText;
				}
				else if (contact.Status.Length > 0)
				{
					if (contact.Status != "available")
					{
						status = ProgramManager.MainHandler.GetStringByKeyName(contact.Status);
					}
					else
					{
						// For available contacts, the text comes from the settings page's
						// StatusMap, looked up by StatusRaw.
						status = ProgramManager.PageSettings.StatusMap[this.contact.StatusRaw];
					}
				}
				else
				{
					status = ProgramManager.MainHandler.GetStringByKeyName("pbx_contact");
				}

				canvas.DrawText(status, sideMargin * 2 + profileImage.Width, 39 * base.Context.Resources.DisplayMetrics.Density, grayText);
			}
			else
			{
				System.Console.WriteLine("WARNING: Missing contact object in ContactView");
			}
		}

		public override void OnClick(Context context)
		{
			// Transfer mode takes precedence over the list context.
			if (ProgramManager.InTransferMode != null)
			{
				openActionSheet(context);
			}
			else
			{
				if (cc == ContactContext.contacts)
				{
					ProgramManager.CallHandler.CallNumber(string.IsNullOrEmpty(contact.Extension) ? contact.GetFirstNumber() : contact.Extension);
				}
				else if (cc == ContactContext.queues)
				{
					// In the queues context, the member sheet opens only for users with the
					// queues_update_members right; other users just call the contact.
					if (ProgramManager.UserRights.GetRight(UserRights.Right.queues_update_members))
					{
						openActionSheetQueue(context);
					}
					else
					{
						ProgramManager.CallHandler.CallNumber(string.IsNullOrEmpty(contact.Extension) ? contact.GetFirstNumber() : contact.Extension);
					}
				}
			}

		}

		/// <summary>
		/// PostInvalidate can be called from any thread, so the redraw works whichever thread
		/// raises InvalidateEvent.
		/// </summary>
		public void Update(EventArgs args)
		{
			this.PostInvalidate();
		}

		void openActionSheet(Context context)
		{
			Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultDialog));

			// The target is the extension, or the first number when the contact has no extension.
			var number = string.IsNullOrEmpty(contact.Extension) ? contact.GetFirstNumber() : contact.Extension;
			builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("transfer_to") + " " + number);

			string[] items = { context.GetString(Resource.String.call_blind_transfer), context.GetString(Resource.String.call_attended_transfer) };
			builder.SetItems(items, (sender, e) =>
			{
				// This is checked again on selection because the transfer may have ended while the
				// dialog was open; in that case nothing happens.
				if (ProgramManager.InTransferMode != null)
				{
					if (e.Which < items.Length)
					{
						if (items[e.Which] == context.GetString(Resource.String.call_blind_transfer))
						{
							ProgramManager.CallHandler.MakeTransfer(number);
						}
						else if (items[e.Which] == context.GetString(Resource.String.call_attended_transfer))
						{
							ProgramManager.CallHandler.AttendNumber(number);
						}
					}
				}
			});

			builder.SetNegativeButton(Resource.String.cancel, (sender, e) =>
			{ });
			builder.Show();
		}

		void openActionSheetQueue(Context context)
		{
			List<string> strings = new List<string>();
			// Actions are built from the contact's status in the queue currently shown in the
			// queue popup.
			GarneMex.Queues.Queue queue = ProgramManager.QueueHandler.queueInPopup;
			GarneMex.Queues.QueueStatus qs = queue.GetQueueStatus(contact.Extension);

				// Offline gives [login], Online gives [pause, logout], Paused gives [resume,
				// logout]. Call is added last unless the contact is the user's own extension, so
				// it does not shift the other indices.
				if (qs == GarneMex.Queues.QueueStatus.Offline)
				{
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("login"));
				}

				if (qs == GarneMex.Queues.QueueStatus.Online)
				{
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("pause"));
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("logout"));
				}

				if (qs == GarneMex.Queues.QueueStatus.Paused)
				{
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("resume"));
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("logout"));
				}

				if (contact.Extension != ProgramManager.Extension)
				{
					strings.Add(ProgramManager.MainHandler.GetStringByKeyName("call"));
				}
				Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultDialog));
				builder.SetTitle(Resource.String.queues_actions_title);
				builder.SetItems(strings.ToArray(), (sender, e) =>
			   {
				   // Call is recognized by its localized text; every other item is a status
				   // change.
				   if (strings[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("call"))
					   {
						   ProgramManager.CallHandler.CallNumber(string.IsNullOrEmpty(contact.Extension) ? contact.GetFirstNumber() : contact.Extension);
					   }
					   else
					   {
						   // The raw item index is passed together with qs, so
						   // HandleQueueStatusChanged has to read it against the same ordering;
						   // e.g. index 1 while Online means logout.
						   ProgramManager.PageQueues.HandleQueueStatusChanged(queue, qs, e.Which, contact.Extension);
					   }
				   });
				builder.SetNegativeButton(Resource.String.cancel, (sender, e) =>
					{ 
					});
			builder.Show();
		}
	}
}
