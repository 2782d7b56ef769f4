/*
 * Draws one detail field of a contact as a rounded box, with an optional label above the field's
 * data, and turns taps into actions based on the field type. For fields whose Type contains
 * "number", a tap calls the number, or offers blind or attended transfer while a transfer is in
 * progress. A long press offers call, SMS and in-app message, or transfers at once during a
 * transfer. An "email" field opens a mail app chooser. All actions go through the shared
 * ProgramManager handlers.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using GarneMex;
using GarneMex.Contacts;
using IGrouping = System.Linq.IGrouping<string, GarneMex.Contacts.Field>;

namespace PeldaTro.CustomViews.Implementations
{
	public class ContactFieldView : DropDownListViewButton
	{
		Field field = null;
		
		public ContactFieldView(IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public ContactFieldView(Context context, Field field) : base (context)
		{
			// p is the inherited paint used for the background box and all text; its size is 13 dp
			// in pixels.
			p.TextSize = 13 * Context.Resources.DisplayMetrics.Density;
			p.FakeBoldText = true;
			this.field = field;
			
			Initialize();
		}
		
		private void Initialize()
		{
			LongClick += (object s, View.LongClickEventArgs e) => {
				// This is a substring match, so any type containing "number" counts as a phone
				// field. A long press reverses the tap behavior: outside transfer mode it opens
				// the options sheet, and in transfer mode it transfers immediately.
				if (field.Type.Contains("number"))
				{
					if (ProgramManager.InTransferMode == null)
						openActionSheetCall(this.Context, field.Data);
					else
						ProgramManager.CallHandler.MakeTransfer(field.Data);
				}
			};
		}
				
		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			if (field != null)
			{
				p.Color = Color.ParseColor("#33AAAAAA");
				// The background box covers the whole view, with a 10 dp corner radius.
				canvas.DrawRoundRect(new RectF(0, 0, Width, Height), 10 * Context.Resources.DisplayMetrics.Density, 10 * Context.Resources.DisplayMetrics.Density, p);

				p.Color = Color.ParseColor("#3380AF");
				
				// Without a label, the data is drawn alone on a 30 dp baseline. With a label, the
				// label sits at 21 dp and the data at 39 dp, so both layouts fill the same box.
				if (string.IsNullOrEmpty(field.Label))
				{
					p.Color = Color.ParseColor("#6A6A6A");

                    canvas.DrawText(field.Data, 10 * Context.Resources.DisplayMetrics.Density, 30 * Context.Resources.DisplayMetrics.Density, p);

				}
					
				else
				{
					canvas.DrawText(field.Label, 10 * Context.Resources.DisplayMetrics.Density, 21 * Context.Resources.DisplayMetrics.Density, p);
					p.Color = Color.ParseColor("#6A6A6A");

					canvas.DrawText(field.Data, 10 * Context.Resources.DisplayMetrics.Density, 39 * Context.Resources.DisplayMetrics.Density, p);
				}
			}
			else
				Console.WriteLine("WARNING: Missing field object in FieldView");
		}

		public override void OnClick(Context context)
		{
			base.OnClick(context);
			
			// Empty or missing data does nothing beyond the base click handling, and types other
			// than number and email are ignored.
			if (field != null && !string.IsNullOrEmpty(field.Data))
			{
				if (field.Type.Contains("number"))
				{
					if (ProgramManager.InTransferMode != null)
					{
						openActionSheet(context, field.Data);
						return;
					}
					ProgramManager.CallHandler.CallNumber(field.Data);
				}
				else if (field.Type == "email")
				{
					// ACTION_SEND with the message/rfc822 type asks Android for mail-capable apps,
					// and the chooser lets the user pick one with the address already filled in.
					Intent intent = new Intent(Android.Content.Intent.ActionSend);
					intent.PutExtra(Android.Content.Intent.ExtraEmail, new String[] { field.Data });
			
					intent.SetType("message/rfc822");
					this.Context.StartActivity(Intent.CreateChooser(intent, ""));
				}
			}
		}
		
		private void openActionSheet(Context context, string number)
		{
			var dialog = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeHoloLightDialog));
			dialog.SetTitle(number);
			string[] items = { context.GetString(Resource.String.contact_call_transfer_response) 
				, context.GetString(Resource.String.contact_call_attend_response)};

			dialog.SetItems(items, (sender, e) =>
				{

					// Options are matched by their localized text rather than by index, so the
					// handler does not depend on the order of the items array.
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

			// Cancel only closes the dialog.
			dialog.SetNegativeButton(Resource.String.cancel, (sender, e) =>
				{
					return;
				});
			dialog.Show();
		}

		private void openActionSheetCall(Context context, string number)
		{
			var dialog = new AlertDialog.Builder(new ContextThemeWrapper(context, Android.Resource.Style.ThemeHoloLightDialog));
			dialog.SetTitle(number);

		    string[] items;
		    // The third option, the in-app message, appears only when the user has the sms right.
		    if (!ProgramManager.UserRights.GetRight(UserRights.Right.sms))
		    {
		        items = new string[]
		        {
		            context.GetString(Resource.String.contact_call_call_response),
		            context.GetString(Resource.String.contact_call_message_response)
		        };

		    }
		    else
		    {
                items = new string[]
                {   context.GetString(Resource.String.contact_call_call_response),
		            context.GetString(Resource.String.contact_call_message_response),
		            context.GetString(Resource.String.contact_call_app_message_response)
                };
		    }
		    

			dialog.SetItems(items, new EventHandler<DialogClickEventArgs>((sender, e) =>
				{

                    if (e.Which < items.Length)
					{
						if (items[e.Which] == context.GetString(Resource.String.contact_call_message_response))
						{
							// The smsto: URI with ACTION_SENDTO passes the number to the device's
							// SMS app.
							var messageUri = Android.Net.Uri.Parse("smsto:" + number);
							var sms = new Intent(Intent.ActionSendto, messageUri);
							this.Context.StartActivity(sms);
							return;
						}
						if (items[e.Which] == context.GetString(Resource.String.contact_call_app_message_response))
						{
						    ProgramManager.PageMessages.SetMessagesPopup(number, number, true);
							return;
						}
						if (items[e.Which] == context.GetString(Resource.String.contact_call_call_response))
						{
							ProgramManager.CallHandler.CallNumber(number);
							return;
						}
					}
				}));

			dialog.SetNegativeButton(Resource.String.cancel, (sender, e) =>
				{
					return;
				});

			dialog.Show();
		}
	}
	
	
}
