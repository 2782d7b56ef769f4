/*
 * A list row pairing a DynamicCallButton with a container for a view supplied by the caller.
 * Initialize builds the call button and a weighted container. Each constructor then sets the
 * number on the button and, when one is given, adds the object view to the container.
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
    public class PopUpButtonWithCall : LinearLayout 
	{
		public View ObjectView;
		/// <summary>
		/// Created in Initialize, so constructors set Number only after that call.
		/// </summary>
		public DynamicCallButton dnbtn;

		LinearLayout objectContainer;

		bool NoAdapter;




		public PopUpButtonWithCall (IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer)
		{

		}

        public PopUpButtonWithCall(Context context, string number) : base(context)
        {
            Initialize(context);

            dnbtn.Number = number;
        }

        public PopUpButtonWithCall(Context context, string number, View objectView) : base(context)
        {
            Initialize(context);


			AddObjectView(objectView);
			dnbtn.Number = number;
        }

        public PopUpButtonWithCall(Context context, string number, View objectView, bool noAdapter)
            : base(context)
        {
			NoAdapter = noAdapter;

            Initialize(context);


			AddObjectView(objectView);
			dnbtn.Number = number;
        }

        void Initialize (Context context)
		{
			// AbsListView.LayoutParams fits a row placed in a ListView or GridView; the height is
			// 50 dp in pixels.
			LayoutParameters = new AbsListView.LayoutParams (LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
			Orientation = Android.Widget.Orientation.Horizontal;
			SetBackgroundColor (Android.Graphics.Color.ParseColor ("#EEEEEE"));

			SetPadding(0, 0, 0,(int)( Resources.DisplayMetrics.Density * 1));

			dnbtn = new DynamicCallButton (context);

			AddView (dnbtn);

			objectContainer = new LinearLayout (context);
			objectContainer.Orientation = Android.Widget.Orientation.Horizontal;
			// Zero width with weight 1 makes the container take whatever width the call button
			// leaves.
			objectContainer.LayoutParameters = new LinearLayout.LayoutParams (0, LayoutParams.MatchParent, 1);

			AddView (objectContainer);
        }



		/// <summary>
		/// Can be called again to add more views beside the first; ObjectView then refers to the
		/// last one added.
		/// </summary>
		public void AddObjectView (View objectView)
		{
			ObjectView = objectView;
			objectContainer.AddView (ObjectView);
		}

		/// <summary>
		/// PostInvalidate schedules a redraw and may be called from a non-UI thread; the args are
		/// not used.
		/// </summary>
		public void Update(EventArgs args)
		{
			PostInvalidate();
		}

    }
}
