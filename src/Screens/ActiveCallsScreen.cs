/*
 * Shows the active-calls screen with its notification bar hidden, and shows an info text only
 * while a transfer marker on MainActivity is non-empty. Leaving the screen clears that marker, so
 * the text appears only on the visit that follows a transfer being set.
 */
using System;
using Android.App;
using Android.Text;
using Android.Views;
using Android.Widget;
using GarneMex.Contacts;
using static solvelor.PeldaTro.Main;
using PeldaTro.Pages;
using GarneMex;
using Android.OS;
using PhoneNumbers;
using static Android.Provider.ContactsContract.CommonDataKinds;
using Android.Graphics;

namespace PeldaTro.Screens
{
	public class ActiveCallsScreen : ScreenSolvelor
	{		
		public ActiveCallsScreen(Activity activity, View rootView, string title) : base(activity, rootView, title)
		{		
		}

		public override void OnScreenLoaded()
        {
			base.OnScreenLoaded();
			// The base constructor calls this override, so the flag is already false before the
			// derived constructor body runs.
			ShowNotificationBar = false;
		}

		public override void OnScreenWillAppear()
        {
			base.OnScreenWillAppear();
			if (String.IsNullOrEmpty(MainActivity.transferInActiveCalls))
			{
				var text = MainActivity.FindViewById<TextView>(Resource.Id.inProgressCallList_info);
				text.Visibility = ViewStates.Gone;
			}

			else
			{
				var text = MainActivity.FindViewById<TextView>(Resource.Id.inProgressCallList_info);
				text.Visibility = ViewStates.Visible;
			}

		}

		public override void OnScreenDidDisappear()
        {
			base.OnScreenDidDisappear();
			// Clearing the marker here means the next OnScreenWillAppear hides the info text
			// unless something sets the marker again.
			MainActivity.transferInActiveCalls = "";
		}

	}
}
