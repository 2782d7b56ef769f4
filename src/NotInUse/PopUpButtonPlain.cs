/*
 * A plain horizontal row container of fixed height, with a grey background and a thin bottom
 * padding; it adds no children or behaviour of its own.
 */
using System;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Support.V4.App;

using Xamarin.Mobile;
using Android.Runtime;
using Android.Content.Res;
using Android.Provider;
using Android.Support.V4.View;
using solvelor.PeldaTro;
using GarneMex;
using PeldaTro.Screens;
using Android.Content.PM;
using Android.Telephony;
using Android.Views.InputMethods;
using GarneMex.Messages;
using System.Threading;
using System.Timers;
using Android.Telecom;
using Android.Util;
using GarneMex.Networking;
using PhoneNumbers;

using GarneMex.Queues;
using Timer = System.Threading.Timer;
using GarneMex.Utility;

namespace PeldaTro.NotInUse
{
    public class PopUpButtonPlain : LinearLayout
	{
		public PopUpButtonPlain (IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer)
		{

		}




		public PopUpButtonPlain (Context context) : base(context)
		{
			Initialize (context);

		}


		void Initialize (Context context)
		{
		    // The height is 65 dp in pixels, for example 195 at density 3. Weight 1 lets the row
		    // share extra space in a LinearLayout parent.
		    var linearParams = new LinearLayout.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 65), 1);
            LayoutParameters = linearParams;
			Orientation = Android.Widget.Orientation.Horizontal;
			SetBackgroundColor (Android.Graphics.Color.ParseColor ("#CCCCCC"));
			// The cast binds to Density alone, so the bottom padding is the density truncated to
			// whole pixels: 2.75 gives 2, and 1.5 gives 1.
			SetPadding(0, 0, 0, (int)Resources.DisplayMetrics.Density * 1);
        }



    }
}
