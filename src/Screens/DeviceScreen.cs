/*
 * Device screen whose bottom toolbar starts with one add-phone button and can later gain an
 * add-queue-mapping button. ShowQueueMappingContent adds that second button, reveals the call
 * queue header and its container, and redraws the toolbar. It does this at most once, and only
 * when HasPbxVersion(3, 7, 0) holds for the current web session.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Implementations;
using PeldaTro.Pages;

using GarneMex;

namespace PeldaTro.Screens
{
    public class DeviceScreen : ScreenSolvelor
    {
        private bool queueMappingContentAdded = false;

        public DeviceScreen(Activity activity, View rootView, string title)
            : base(activity, rootView, title)
        {
            // Tapping this opens the new profile input on the devices page.
            BarButton addPhoneProfileButton = new BarButton(activity, activity.Resources.GetString(Resource.String.add_phone));
            addPhoneProfileButton.Click += delegate
            {
                ProgramManager.PageDevices.ShowNewProfileInput(true);
            };

            List<BarButton> bottomToolBarButtons = new List<BarButton>();
            bottomToolBarButtons.Add(addPhoneProfileButton);

            // ShowQueueMappingContent later appends to BottomToolBarButtons and redraws, so the
            // toolbar must be set up here first.
            ShowToolBar = true;
            BottomToolBarButtons = bottomToolBarButtons;
        }

        public override void OnScreenLoaded() {
            base.OnScreenLoaded ();
        }

        public override void OnScreenWillAppear() {
            base.OnScreenWillAppear ();
        }

        public override void OnScreenDidDisappear() {
            base.OnScreenDidDisappear ();
        }

        public void ShowQueueMappingContent()
        {
            if (!queueMappingContentAdded && ProgramManager.WebSession.HasPbxVersion (3, 7, 0))
            {
                // The flag is set first so later calls skip the whole block and never add a second
                // queue mapping button. If the version check fails, the flag stays false and a
                // later call tries again.
                queueMappingContentAdded = true;

                // ADD QUEUE MAPPING BUTTON
                BarButton addQueueMappingProfileButton = new BarButton(Activity, Activity.Resources.GetString(Resource.String.add_queue_mapping));
                addQueueMappingProfileButton.Click += delegate
                {
                    ProgramManager.PageDevices.ShowNewProfileQueueMapping(true);
                };
                BottomToolBarButtons.Add(addQueueMappingProfileButton);

                StringHeader callQueueHeader = Activity.FindViewById<StringHeader>(Resource.Id.callqueue_header_header);
                callQueueHeader.Visibility = ViewStates.Visible;

                LinearLayout callQueueContainer = Activity.FindViewById<LinearLayout>(Resource.Id.callqueue_header_container);
                callQueueContainer.Visibility = ViewStates.Visible;

                // Without the redraw, the button just added to BottomToolBarButtons would not
                // appear on screen.
                RedrawBottomToolbar();
            }
        }
    }
}
