/*
 * Renders one call-queue row and its tap menu. Draw shows the queue name and extension, a
 * callers-in-queue count highlighted when it is not zero, the agent's status icon and label, and
 * the number of active members beside an agent icon. The queue's InvalidateEvent schedules a
 * repaint, so the row follows queue changes. A tap opens a dialog that either changes the agent's
 * status for this queue or, during a transfer, transfers to the queue's extension. SetUpImages
 * must run before any row is drawn, since Draw reads the shared agent icon from ImageDic.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarneMex.Queues;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class QueueView : DropDownListViewButton
	{
		public Queue queue;
		/// <summary>
		/// Last dialog shown, kept so CloseActionSheet can dismiss it.
		/// </summary>
		Android.App.AlertDialog alert;
		public static Dictionary<string, Bitmap> ImageDic = new Dictionary<string, Bitmap>();
		/// <summary>
		/// Used for two texts in each draw: the caller count when it is not zero, then the status
		/// label. Its color is therefore set again between them.
		/// </summary>
		Paint blueText = new Paint();

		public QueueView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public QueueView(Context context) : base(context) { }
		public QueueView(Context context, Queue queue) : base(context)
		{
			this.queue = queue;
			// Each queue change calls Update, which posts a repaint.
			this.queue.InvalidateEvent += Update;

			LayoutParameters = new LinearLayout.LayoutParams(-1, (int)(65 * Context.Resources.DisplayMetrics.Density));

			boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
			boldText.FakeBoldText = true;
			boldText.Color = Color.ParseColor("#3A3A3A");

			grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;

			blueText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
			blueText.AntiAlias = true;
		}

		/// <summary>
		/// Fills the shared icon table once with 13 dp squares (26 px at density 2). Later calls do
		/// nothing because the table is already filled.
		/// </summary>
		public static void SetUpImages(Context context)
		{
			if (ImageDic.Count == 0)
			{
				var target = (int)(context.Resources.DisplayMetrics.Density * 13);

				ImageDic.Add("active_user", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.icon_agent_on), target, target, true));
				ImageDic.Add("passive_user", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.icon_agent_off), target, target, true));
			}
		}

		public override void Draw(Canvas canvas)
		{
			if (queue != null)
			{
				// Without a queue nothing is drawn, not even the base background.
				base.Draw(canvas);

				// The name gets at most 45% of the width. If Ellipsize returns null, the full name
				// is used.
				var name = Android.Text.TextUtils.Ellipsize(queue.Name, boldText, Width * 0.45f, Android.Text.TextUtils.TruncateAt.End);

				name = name == null ? queue.Name : name;

				canvas.DrawText(name,
					11 * Context.Resources.DisplayMetrics.Density,
					21 * Context.Resources.DisplayMetrics.Density,
					boldText);

				this.grayText.Color = Color.ParseColor("#AAAAAA");

				// The extension starts 16 dp after the measured end of the name.
				canvas.DrawText(queue.Extension,
					boldText.MeasureText(name) + 16 * Context.Resources.DisplayMetrics.Density,
					21 * Context.Resources.DisplayMetrics.Density,
					grayText);

				grayText.Color = Color.Gray;

				// For example, 3 callers gives "3 " plus the localized suffix. A count above zero
				// is drawn in blue; zero is drawn in gray.
				var queueLenght = (queue.CallsInQueue + " " + Context.Resources.GetString(Resource.String.callers_in_queue));

				if (queue.CallsInQueue > 0)
				{
					blueText.Color = Color.ParseColor("#3380AF");

					canvas.DrawText(queueLenght,
						11 * Context.Resources.DisplayMetrics.Density,
						39 * Context.Resources.DisplayMetrics.Density,
						blueText);
				}
				else
				{
					canvas.DrawText(queueLenght,
						11 * Context.Resources.DisplayMetrics.Density,
						39 * Context.Resources.DisplayMetrics.Density,
						grayText);
				}

				p.Color = Color.White;

				var status = queue.GetQueueStatus(null);
				// Sets the color for the status label drawn at the end of Draw. Any other status
				// keeps whatever color blueText last had.
				switch(status)
				{
					case QueueStatus.Offline:
                        blueText.Color = Color.Gray;
                        break;
                    case QueueStatus.Online:
                        blueText.Color = Color.ParseColor("#19a84b");
                        break;
                    case QueueStatus.Paused:
                        blueText.Color = Color.ParseColor("#b1b035");
                        break;

				}

                // The status icon comes from a table on the queues page, keyed by the same status
                // value.
                var statuscon = Pages.MyPageQueues.StatusDic[status];

				canvas.DrawBitmap(
					statuscon,
					Width - statuscon.Width - 5 * Context.Resources.DisplayMetrics.Density,
					Height / 2 - (statuscon.Height / 2f),
					p);

				var active_users = queue.GetNumberOfActiveMembers();
				var bitmap = ImageDic["active_user"];
				var text = active_users.ToString();

				// The active-member icon sits 15 dp plus the status icon's width in from the right
				// edge, and the count text ends 2 dp before the icon.
				var iconPos = (int)(Width - (15 * Context.Resources.DisplayMetrics.Density + statuscon.Width + bitmap.Width));

				var textPos = (int)(iconPos - (grayText.MeasureText(text) + 2 * Context.Resources.DisplayMetrics.Density));

                canvas.DrawText(text,
						textPos,
						39 * Context.Resources.DisplayMetrics.Density,
						grayText);

				canvas.DrawBitmap(bitmap,
					iconPos,
					27 * Context.Resources.DisplayMetrics.Density,
					p);

				// The label key is the enum name in lower case; for example, Paused gives
				// "paused".
				var txt = GarneMex.ProgramManager.MainHandler.GetStringByKeyName(status.ToString().ToLower());
				canvas.DrawText(txt, Width - grayText.MeasureText(txt) - 15 * Context.Resources.DisplayMetrics.Density - statuscon.Width, 21 * Context.Resources.DisplayMetrics.Density, blueText);
			}
			else System.Console.WriteLine("WARNING: Missing Qeueue object in QueueView");
		}

		public override void OnClick(Context context)
		{
			openActionSheet(context);
		}

		public void Update(EventArgs args)
		{
			this.PostInvalidate();
		}

		private void openActionSheet(Context context)
		{
			var alert = new Android.App.AlertDialog.Builder(new Android.Views.ContextThemeWrapper(context, Android.Resource.Style.ThemeDeviceDefaultLight));
			var options = new List<string>();

			// Outside transfer mode the menu depends on the current status. Offline offers login,
			// Online offers pause and logout, and Paused offers resume and logout.
			if (GarneMex.ProgramManager.InTransferMode == null)
			{
				alert.SetTitle(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("set_your_status_for") + " " + queue.Name);

				var qs = queue.GetQueueStatus(null);
				switch (qs)
				{
					case QueueStatus.Offline:
						options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("login"));
						break;
					case QueueStatus.Online:
						options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("pause"));
						options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("logout"));
						break;
					case QueueStatus.Paused:
						options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("resume"));
						options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("logout"));
						break;
				}

				alert.SetItems(options.ToArray(), (sender, e) =>
				{
					try
					{
						if (e.Which < options.Count)
						{
							// Only the chosen index and the status at open time are passed on.
							// HandleQueueStatusChanged must therefore read the index against the
							// option list built above; for example, index 1 while Online means
							// logout.
							GarneMex.ProgramManager.PageQueues.HandleQueueStatusChanged(queue, qs, e.Which, null);
						}
					}
					catch (Exception ex)
					{
						System.Console.WriteLine(ex.Message);
					}
				});
			}
			else
			{
				alert.SetTitle(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("transfer_to") + " " + queue.Name);
				options.Add(GarneMex.ProgramManager.MainHandler.GetStringByKeyName("make_transfer"));

				alert.SetItems(options.ToArray(), (sender, e) =>
				{
                    try
                    {
                        // Transfer mode is checked again because it can end while the dialog is
                        // open.
                        if (GarneMex.ProgramManager.InTransferMode != null)
                        {
                            if (e.Which < options.Count)
                            {
                                GarneMex.ProgramManager.CallHandler.MakeTransfer(queue.Extension);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
				});
			}
			alert.SetNegativeButton(Resource.String.cancel, (sender, e) => { });
			// The built dialog is stored in the field so CloseActionSheet can cancel it.
			this.alert = alert.Create();
			this.alert.Show();
		}

		public void CloseActionSheet()
		{
			// Does nothing if no sheet has been opened yet.
			if (alert != null) alert.Cancel();
		}
	}
}
