/*
 * Renders one call-history row as a custom-drawn list button: the contact name, the answer date
 * and an icon chosen by the call's state. Taps either dial the other party or, while a transfer is
 * in progress, open a sheet offering a direct or attended transfer. Long presses transfer straight
 * away. The icons are decoded once into a static dictionary that every row shares, so later rows
 * only read it.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class CallLogView : DropDownListViewButton
	{
		GarneMex.Calls.CallLog _callLog;
		public GarneMex.Calls.CallLog callLog { get { return _callLog; } set { _callLog = value; } }
		/// <summary>
		/// Kept per row and asked for the display name on every draw.
		/// </summary>
		GarneMex.Contacts.NamedPhoneNumber NamedPhoneNumber = new GarneMex.Contacts.NamedPhoneNumber();

		/// <summary>
		/// Keyed by the exact strings stored in CallLog.State, because Draw looks the icon up by
		/// that value; a state with no key here makes the lookup throw KeyNotFoundException.
		/// </summary>
		static Dictionary<string, Bitmap> statusDic = new Dictionary<string, Bitmap>();

		public CallLogView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public CallLogView(Context context) : base(context) { }
		public CallLogView(Context context, GarneMex.Calls.CallLog callLog) : base(context)
		{
			this.callLog = callLog;

			boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
			boldText.Color = Color.ParseColor("#3A3A3A");
			boldText.FakeBoldText = true;

			grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
			grayText.Color = Color.ParseColor("#6A6A6A");

			// Full width (-1 is match parent) and 65 dp high, so at density 2 the row is 130 px
			// tall.
			LayoutParameters = new AbsListView.LayoutParams(-1, (int)(65 * Context.Resources.DisplayMetrics.Density));

			// Only the first row built through this constructor fills the shared table. Each icon
			// is scaled to a 25 dp square, for example 50 px at density 2.
			if (statusDic.Count == 0)
			{
				var target = (int)(25 * Context.Resources.DisplayMetrics.Density);

				statusDic.Add("incoming", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.call_direction_incoming), target, target, true));
				statusDic.Add("incoming_pbx_answer", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.call_direction_incoming_pbx_answer), target, target, true));
				statusDic.Add("incoming_missed", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.call_direction_incoming_missed), target, target, true));
				statusDic.Add("outgoing", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.call_direction_outgoing), target, target, true));
				statusDic.Add("outgoing_unanswered", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.call_direction_outgoing_unanswered), target, target, true));
				statusDic.Add("queue_call", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.queue_status), target, target, true));
				statusDic.Add("queue_call_other_answer", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.queue_status_other_answered), target, target, true));
				statusDic.Add("queue_call_missed", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, Resource.Drawable.queue_status_missed), target, target, true));
			}

			// While a transfer is pending, a long press transfers to this number at once and skips
			// the choice sheet that a plain tap opens.
			LongClick += (s, e) =>
			{
				if (GarneMex.ProgramManager.InTransferMode != null) GarneMex.ProgramManager.CallHandler.MakeTransfer(callLog.OtherPartyNumber);
			};
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			if (callLog != null)
			{
				// Any state containing "missed", such as incoming_missed or queue_call_missed,
				// paints the name red. The color is set back otherwise because the paint keeps its
				// color between draws.
				if (callLog.State.Contains("missed")) boldText.Color = Color.ParseColor("#D84444");
				else boldText.Color = Color.ParseColor("#3A3A3A");

				// The callback repaints the row when it is invoked, which runs Draw and
				// GenerateName again.
				string name = NamedPhoneNumber
					.GenerateName(callLog.OtherPartyNumber,
					callLog.OtherPartyName,
					(phone) =>
					{
						PostInvalidate();
					});
				// Cuts the name with an ellipsis to 60% of the width, for example 360 px on a 600
				// px row, which leaves the right side for the icon.
				name = Android.Text.TextUtils.Ellipsize(name, boldText, Width * 0.6f, Android.Text.TextUtils.TruncateAt.End);

				canvas.DrawText(name,
					12 * Context.Resources.DisplayMetrics.Density,
					21 * Context.Resources.DisplayMetrics.Density,
					boldText);

				canvas.DrawText(callLog.AnsweredDate,
					12 * Context.Resources.DisplayMetrics.Density,
					39 * Context.Resources.DisplayMetrics.Density,
					grayText);

				p.Color = Color.White;

				// The icon sits 12 dp in from the right edge and is centered vertically.
				canvas.DrawBitmap(
					statusDic[callLog.State],
					Width - statusDic[callLog.State].Width - 12 * Context.Resources.DisplayMetrics.Density,
					Height / 2 - (statusDic[callLog.State].Height / 2f),
					p);
			}
			else System.Console.WriteLine("WARNING: Missing callog object in CallLogView");
		}

		/// <summary>
		/// Outside transfer mode a tap dials the other party; in transfer mode it opens the sheet
		/// instead.
		/// </summary>
		public override void OnClick(Context context)
		{
			if (callLog != null)
			{
				if (GarneMex.ProgramManager.InTransferMode != null) openActionSheet(context);
				else GarneMex.ProgramManager.CallHandler.CallNumber(callLog.OtherPartyNumber);
			}
			else System.Console.WriteLine("WARNING: Missing callog object in CallLogView");
		}

		private void openActionSheet(Context context)
		{
			var alert = new Android.App.AlertDialog.Builder(new Android.Views.ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));

			string number = callLog.OtherPartyNumber;

			alert.SetTitle(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("transfer_to") + " " + number);

			string[] items = new string[] {
				context.GetString(Resource.String.make_transfer),
				context.GetString(Resource.String.attend_call)
			};

			// The choice is matched by comparing the item's text with the same resource strings,
			// so the two entries must stay distinct. InTransferMode is checked again because it
			// can change while the dialog is open.
			alert.SetItems(items, (sender, e) =>
			{
				if (GarneMex.ProgramManager.InTransferMode != null)
				{
					if (e.Which < items.Length)
					{
						if (items[e.Which] == context.GetString(Resource.String.make_transfer))
						{
							GarneMex.ProgramManager.CallHandler.MakeTransfer(number);
						}
						else if (items[e.Which] == context.GetString(Resource.String.attend_call))
						{
							GarneMex.ProgramManager.CallHandler.AttendNumber(number);
						}
					}
				}
			});
			// Cancel only dismisses the dialog.
			alert.SetNegativeButton(Resource.String.cancel, (sender, e) => { });
			alert.Show();
		}
	}
}
