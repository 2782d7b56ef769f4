/*
 * A queue row pairing a DynamicQueueButton with a container for a view supplied by the caller.
 * Initialize attaches the Queue to the button's icon and draws the icon for the queue's current
 * status. It also subscribes to the queue's InvalidateEvent, so later changes refresh the icon and
 * close any open status dialog on the main thread.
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
using System.Collections.Generic;
using Android.Support.V4.View;
using solvelor.PeldaTro;
using GarneMex;
using PeldaTro.Screens;
using Android.Content.PM;
using Android.Telephony;
using Android.Views.InputMethods;
using GarneMex.Messages;
using System.Timers;
using Android.Telecom;
using Android.Util;
using GarneMex.Networking;
using PhoneNumbers;
using GarneMex.Queues;

namespace PeldaTro.NotInUse
{
    public class PopUpButtonWithQueue : LinearLayout
    {
        public View ObjectView;
        public DynamicQueueButton dnbtn;

        LinearLayout objectContainer;






        public PopUpButtonWithQueue(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        public PopUpButtonWithQueue(Context context, Queue queue) : base(context)
        {
            Initialize(context, queue);
        }

        public PopUpButtonWithQueue(Context context, Queue queue, View objectView) : base(context)
        {
            Initialize(context, queue);

            AddObjectView(objectView);
        }

        void Initialize(Context context, Queue queue)
        {
            var param = new LinearLayout.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            LayoutParameters = param;
            Orientation = Android.Widget.Orientation.Horizontal;
            SetBackgroundColor(Android.Graphics.Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));


            dnbtn = new DynamicQueueButton(context);
            // The queue must be set before SetIcon, which returns early while lQueue is null
            // outside transfer mode.
            dnbtn.btn.lQueue = queue;
            dnbtn.btn.SetIcon();
            // The view updates are posted through MainHandler, so they run on the main thread
            // whichever thread raises the event.
            dnbtn.btn.lQueue.InvalidateEvent += args =>
            {
                ProgramManager.MainHandler.Run(() =>
                {
                    dnbtn.btn.SetIcon();
                    // The dialog's options were fixed from the status read when it opened, so
                    // closing it on a change keeps them from offering actions for a status that no
                    // longer holds.
                    dnbtn.CloseActionSheet();
                });
            };

            AddView(dnbtn);

            objectContainer = new LinearLayout(context);
            // Zero width with weight 1 fills whatever width the queue button leaves.
            objectContainer.LayoutParameters = new LinearLayout.LayoutParams(0, LayoutParams.MatchParent, 1f);

            AddView(objectContainer);
        }



        public void AddObjectView(View objectView)
        {
            ObjectView = objectView;
            objectContainer.AddView(ObjectView);
        }


    }
}
