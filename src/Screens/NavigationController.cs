/*
 * Keeps a stack of screens on one activity and keeps the shared chrome in step with the top
 * screen: title bar, back button, main-menu button, status button, top and bottom toolbars and
 * notification bar. Pushing either appends a screen or replaces the whole stack with it.
 * Presenting appends a screen flagged Presented, which hides back navigation and the status
 * button. Push, present and pop all finish in SetScreenViews, which rebuilds the bars from the top
 * screen's settings, hides the previous screen and shows the new one, with or without animation.
 * ChangePage builds a fresh root screen for a page type, while GoBack closes the slide-in main
 * menu, pops, or at the root leaves transfer mode or sends the task to the back. Most members read
 * the last element of NavigationScreens, so they need at least one screen on the stack.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using System;
using System.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarneMex;
using Android.Views.InputMethods;

using solvelor.PeldaTro;

namespace PeldaTro.Screens
 {
     public class NavigationController
     {
         /// <summary>
         /// True while the slide-in main menu is open. While it is set, SetMenuButton shows the
         /// back button and labels it with the current screen's title instead of the previous one.
         /// </summary>
         public bool mainMenuActive = false;
         /// <summary>
         /// Set and cleared only by MyExtensionMenuOpen and MyExtensionMenuClose, so a repeated
         /// open or close does nothing.
         /// </summary>
         public bool MyExtensionMenuActive = false;
         /// <summary>
         /// Re-laid out each time a screen's root view is brought to the front.
         /// </summary>
         private LinearLayout ScreenContainer;

         /// <summary>
         /// The navigation stack. Index 0 is the root and the last element is the visible screen. A
         /// screen in this list has its NavigationController pointing back at this controller.
         /// </summary>
         public List<ScreenSolvelor> NavigationScreens = new List<ScreenSolvelor>();

         public solvelor.PeldaTro.Main MainActivity;

         public ImageButton MyStatusButton;

         public ScrollView MyExtensionMenu;
         public RelativeLayout MainMenu;

         /// <summary>
         /// Root screen saved when transfer mode starts and restored by
         /// GoToScreenBeforeTransferMode. Null makes the restore build a new call-view screen
         /// instead.
         /// </summary>
         public ScreenSolvelor ScreenBeforeTransfer = null;

         /// <summary>
         /// Looks up the shared views by id, so the activity's content layout must already be set.
         /// Wires the bar buttons, the menu overlay and the status button.
         /// </summary>
         public NavigationController(solvelor.PeldaTro.Main context)
         {
             MainActivity = context;

             MainMenu = MainActivity.FindViewById<RelativeLayout>(Resource.Id.mainMenu);
             ScreenContainer = MainActivity.FindViewById<LinearLayout>(Resource.Id.screenContainter);
             MyExtensionMenu = MainActivity.FindViewById<ScrollView>(Resource.Id.MyExtensionMenu);
             MyStatusButton = MainActivity.FindViewById<ImageButton>(Resource.Id.MyStatusButton);

             // Converts 20 density-independent pixels to pixels. For example, a density of 2.0
             // gives a 40 by 40 pixel back-arrow bitmap.
             int buttonImageSize = (int)(MainActivity.Resources.DisplayMetrics.Density * 20);
             Bitmap myButtonImage = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.left_arrow), buttonImageSize, buttonImageSize, true);
             MainActivity.FindViewById<Button>(Resource.Id.backButton).SetCompoundDrawablesWithIntrinsicBounds(new BitmapDrawable(MainActivity.Resources, myButtonImage), null, null, null);

             // The back button goes through the activity's handler rather than calling GoBack
             // directly.
             MainActivity.FindViewById<Button>(Resource.Id.backButton).Click += MainActivity.BackButtonPressed;
             MainActivity.FindViewById<ImageButton>(Resource.Id.MainMenuButton).Click += (s, e) => MainMenuOpen();

             // Created once here and shared by every status screen the status button builds, so
             // each of those screens lists the same button instances.
             BarButton clearAndSave = new BarButton(MainActivity, MainActivity.GetString(Resource.String.my_status_save));
             clearAndSave.Click += (s, args) =>
             {
                 ProgramManager.PageSettings.ClearStatus();
                 // After the status is cleared, this pops the presented status screen, or closes
                 // the main menu first if it is open.
                 GoBack(true);
             };

             TopBarButton closeMyExtension = new TopBarButton(MainActivity, MainActivity.Resources.GetString(Resource.String.myx_status_cancel));
             closeMyExtension.Click += MainActivity.BackButtonPressed;

             MainActivity.FindViewById<LinearLayout>(Resource.Id.MainMenuLayoutClick).Click += (e, s) => MainMenuClose();

             // With more than one screen, a tap resets to the root screen. With only the root, it
             // ends transfer mode by passing null.
             MainActivity.FindViewById<TextView>(Resource.Id.offlineImage).Click += (sender, args) =>
             {
                 if (NavigationScreens.Count > 1)
                     PopToRootScreen();
                 else
                     ProgramManager.CallHandler.SetTransferMode(null);
             };

             MyStatusButton.Click += (sender, e) =>
             {
                 // Presented modally: Presented is true, so SetMenuButton shows neither back
                 // button nor menu button. The close button on the top bar leads back through the
                 // activity's back handler.
                 ScreenSolvelor MyStatusScreen = new ScreenSolvelor(MainActivity, MainActivity.PopupContactCard, MainActivity.Resources.GetString(Resource.String.lblmy_extension), ProgramManager.ContactHandler.MyContact)
                 {
                     ShowMyStatusButton = false,
                     ShowToolBar = true,
                     BottomToolBarButtons = new List<BarButton>() { clearAndSave },
                     TopBarButtonsLeft = new List<TopBarButton>() { closeMyExtension },
                 };

                 PresentScreen(MyStatusScreen, true);
                 // The contact card popup is filled with the user's own contact after the screen
                 // is already on the stack.
                 ProgramManager.PageExtensions.UpdateContactCardPopup(ProgramManager.ContactHandler.MyContact);
             };
         }

         /// <summary>
         /// Returns the top of the stack. An empty stack makes the index -1, which the list rejects
         /// with ArgumentOutOfRangeException.
         /// </summary>
         public ScreenSolvelor getCurrentScreen()
         {
             return NavigationScreens[NavigationScreens.Count - 1];
         }

         /// <summary>
         /// The main menu can be reached only outside transfer mode and only while the top screen
         /// was pushed, not presented.
         /// </summary>
         public bool MainMenuReachable()
         {
             if (ProgramManager.InTransferMode == null && !NavigationScreens[NavigationScreens.Count - 1].Presented)
                 return true;
             else
                 return false;
         }

         /// <summary>
         /// Uses the same test SetMenuButton applies when choosing the back button. It needs at
         /// least two screens, a top screen that is not presented, and a top screen that allows a
         /// back button.
         /// </summary>
         public bool CanGoBack()
         {
             if (NavigationScreens.Count > 1 && !NavigationScreens[NavigationScreens.Count - 1].Presented && NavigationScreens[NavigationScreens.Count - 1].ShowBackButton)
                 return true;
             else
                 return false;
         }

         /// <summary>
         /// The back button's label depends on the menu. While the menu is open, back closes it, so
         /// the label is the current screen's title. Otherwise it is the title of the screen below,
         /// which needs at least two screens. SetMenuButton passes true only in those two
         /// situations.
         /// </summary>
         public void ShowBackButton(bool show)
         {

             var backButton = MainActivity.FindViewById<Button>(Resource.Id.backButton);
             if (show)
             {
                 if (mainMenuActive)
                     backButton.Text = NavigationScreens[NavigationScreens.Count - 1].Title;
                 else
                     backButton.Text = NavigationScreens[NavigationScreens.Count - 2].Title;
                 backButton.Visibility = ViewStates.Visible;
             }
             else
             {
                 backButton.Visibility = ViewStates.Gone;
             }
         }

         public void SetNavigationBarTitle(string text)
         {
             // A null title is shown as an empty bar title.
             if (text == null) text = "";
             MainActivity.FindViewById<TextView>(Resource.Id.titleBar).Text = text;
         }

         /// <summary>
         /// Replaces the whole stack with the saved root, without animation. The saved screen was
         /// detached when ChangePage replaced the stack, so its NavigationController is null and
         /// adding it again passes the ownership check.
         /// </summary>
         public void GoToScreenBeforeTransferMode()
         {
             ScreenSolvelor screen = ScreenBeforeTransfer;
             
             if(ScreenBeforeTransfer == null)
                 screen = new ScreenSolvelor(MainActivity, MainActivity.PageCallView, MainActivity.Resources.GetString(Resource.String.pagecalllog_title));
             
             PushScreen(screen, false, false);
         }

         public void SetScreenBeforeTransferMode()
         {
             // The root must be saved before ChangePage, because ChangePage replaces the stack and
             // detaches every screen on it.
             ScreenBeforeTransfer = NavigationScreens[0];
             ChangePage(ProgramManager.PageType.Transfer);
             (ProgramManager.PageExtensions as Pages.MyPageExtensions).contactTabs.OpenTab("extension");
         }

         /// <summary>
         /// Can only show the notification bar, never hide it. Hiding happens in SetScreenViews
         /// when the next screen is shown.
         /// </summary>
         public void OnAddCallEvent()
         {
             if (NavigationScreens[NavigationScreens.Count - 1].ShowNotificationBar == true)
                 MainActivity.FindViewById<LinearLayout>(Resource.Id.notificationBar).Visibility = ViewStates.Visible;
         }

         public void PopToRootScreen()
         {
             // Passing false for addToNavigation first detaches every screen, including the root,
             // then adds the root back alone. The result is a one-screen stack, shown with
             // animation.
             PushScreen(NavigationScreens[0], false, true);
         }

         /// <summary>
         /// Throws if the screen belongs to any controller, this one included. Pushing a screen
         /// that is already on this stack with addToNavigation true therefore throws.
         /// </summary>
         public void AddScreenToNavigationScreens(ScreenSolvelor screen)
         {
             if (screen.NavigationController != null)
                 throw new Exception("Can't add screen to navigation because it's already in navigation");

             screen.NavigationController = this;
             NavigationScreens.Add(screen);
         }

         /// <summary>
         /// Removes the screen only if this controller owns it; any other screen is ignored. The
         /// lock is the same one MainMenuClose takes on the list.
         /// </summary>
         public void RemoveScreenFromNavigationScreens(ScreenSolvelor screen)
         {
             lock (NavigationScreens)
             {
                 if (screen.NavigationController == this)
                 {
                     screen.NavigationController = null;
                     NavigationScreens.Remove(screen);
                 }
             }
         }

         public void RemoveAllScreensFromNavigationScreens()
         {
             // Walks from the top down, so each removal only shortens the part of the list already
             // visited.
             for (int i = NavigationScreens.Count - 1; i >= 0; i--)
             {
                 RemoveScreenFromNavigationScreens(NavigationScreens[i]);
             }
         }

         /// <summary>
         /// With addToNavigation true the screen is appended. With false the stack is cleared and
         /// the screen becomes the only entry. The old top gets WillDisappear before the stack
         /// changes, and SetScreenViews later hides it and calls its DidDisappear.
         /// </summary>
         public void PushScreen(ScreenSolvelor screen, bool addToNavigation, bool animated)
         {
             ScreenSolvelor prevScreen = null;

             if (NavigationScreens.Count > 0)
             {
                 prevScreen = NavigationScreens[NavigationScreens.Count - 1];
                 prevScreen.WillDisappear();
             }

             if (addToNavigation)
             {
                 AddScreenToNavigationScreens(screen);
             }
             else
             {
                 RemoveAllScreensFromNavigationScreens();
                 AddScreenToNavigationScreens(screen);
             }

             screen.WillAppear();
             // Clearing the flag makes a pushed screen count as navigable, even if it was
             // presented before. This affects the back button, the status button and
             // MainMenuReachable.
             screen.Presented = false;
             // The menu is closed before SetScreenViews, so mainMenuActive is already false when
             // SetMenuButton chooses and labels the buttons.
             MainMenuClose();
             SetScreenViews(prevScreen, animated);
         }

         /// <summary>
         /// Always appends. Presented set to true keeps CanGoBack and MainMenuReachable false and
         /// hides both the status button and the back button for this screen.
         /// </summary>
         public void PresentScreen(ScreenSolvelor screen, bool animated)
         {
             ScreenSolvelor prevScreen = null;

             if (NavigationScreens.Count > 0)
             {
                 prevScreen = NavigationScreens[NavigationScreens.Count - 1];
                 prevScreen.WillDisappear();
             }

             screen.WillAppear();
             screen.Presented = true;
             AddScreenToNavigationScreens(screen);
             MainMenuClose();
             SetScreenViews(prevScreen, animated);
         }

         /// <summary>
         /// Does nothing with fewer than two screens. Both the top screen and the one below are
         /// removed, then the lower one is added back through PushScreen or PresentScreen so the
         /// chrome is rebuilt. For example, stack A,B,C becomes A; PushScreen(B, true) then calls
         /// A.WillDisappear, makes A,B and shows B.
         /// </summary>
         public void PopScreen(bool animated)
         {
             if (NavigationScreens.Count > 1)
             {
                 ScreenSolvelor prevScreen = NavigationScreens[NavigationScreens.Count - 2];
                 ScreenSolvelor currentScreen = NavigationScreens[NavigationScreens.Count - 1];

                 currentScreen.WillDisappear();
                 RemoveScreenFromNavigationScreens(currentScreen);
                 RemoveScreenFromNavigationScreens(prevScreen);

                 if (animated)
                 {
                     // The popped screen and the animation layout both slide out to the right. The
                     // popped root view is hidden only when its own animation ends.
                     Animation animation1 = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.slide_right_out);
                     animation1.AnimationEnd += (s,e) => currentScreen.RootView.Visibility = ViewStates.Gone;
                     Animation animation2 = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.slide_right_out);
                     View animatedView1 = currentScreen.RootView;
                     View animatedView2 = MainActivity.FindViewById<LinearLayout>(Resource.Id.moveAnimationLayout);
                    
                     animatedView1.StartAnimation(animation1);
                     animatedView2.StartAnimation(animation2);
                 }
                 else
                 {
                     currentScreen.RootView.Visibility = ViewStates.Gone;
                 }

                 // DidDisappear is called here, before any animation finishes, because the popped
                 // screen is no longer the previous screen that SetScreenViews handles.
                 currentScreen.DidDisappear();

                 // The revealed screen goes back on the stack the way it first came on, so a
                 // presented screen stays presented.
                 if(prevScreen.Presented)
                     PresentScreen(prevScreen, animated);
                 else
                     PushScreen(prevScreen, true, animated);
             }
         }

         /// <summary>
         /// Acts only when the given screen is the current top; calls for other screens are
         /// ignored. With ShowToolBar true and a null button list, the bar is shown empty.
         /// </summary>
         public void RedrawBottomToolBar(ScreenSolvelor screen)
         {
             ScreenSolvelor currentScreen = NavigationScreens[NavigationScreens.Count - 1];
             if (screen == currentScreen)
             {
                 var layoutBottomToolBar = MainActivity.FindViewById<LinearLayout>(Resource.Id.layoutBottomToolBar);

                 layoutBottomToolBar.RemoveAllViews();

                 if (currentScreen.ShowToolBar == true)
                 {
                     if (currentScreen.BottomToolBarButtons != null)
                         foreach (var button in currentScreen.BottomToolBarButtons)
                             layoutBottomToolBar.AddView(button);
                     layoutBottomToolBar.Visibility = ViewStates.Visible;
                 }
                 else
                 {
                     layoutBottomToolBar.Visibility = ViewStates.Gone;
                 }
             }
         }

         /// <summary>
         /// Needs a non-empty stack. It rebuilds every piece of chrome from the top screen, then
         /// swaps the visible root views and calls DidAppear.
         /// </summary>
         public void SetScreenViews(ScreenSolvelor prevScreen, bool animated)
         {
             var currentScreen = NavigationScreens[NavigationScreens.Count - 1];

             RedrawBottomToolBar(currentScreen);

             var layoutTopToolBarLeft = MainActivity.FindViewById<LinearLayout>(Resource.Id.screenContainerTopBarLeft);
             layoutTopToolBarLeft.RemoveAllViews();
             // A null list hides the left bar, while an empty list shows it with no buttons; the
             // right bar below follows the same rule.
             if (currentScreen.TopBarButtonsLeft != null)
             {
                 foreach (var button in currentScreen.TopBarButtonsLeft)
                     layoutTopToolBarLeft.AddView(button);
                 layoutTopToolBarLeft.Visibility = ViewStates.Visible;
             }
             else
             {
                 layoutTopToolBarLeft.Visibility = ViewStates.Gone;
             }

             var layoutTopToolBarRight = MainActivity.FindViewById<LinearLayout>(Resource.Id.screenContainerTopBarRight);
             layoutTopToolBarRight.RemoveAllViews();
             if (currentScreen.TopBarButtonsRight != null)
             {
                 foreach (var button in currentScreen.TopBarButtonsRight)
                     layoutTopToolBarRight.AddView(button);
                 layoutTopToolBarRight.Visibility = ViewStates.Visible;
             }
             else
             {
                 layoutTopToolBarRight.Visibility = ViewStates.Gone;
             }

             SetMenuButton();

             // Transfer mode hides the status button first. Otherwise the button needs
             // ShowMyStatusButton on a screen that was pushed, not presented.
             if (ProgramManager.InTransferMode != null)
                 MyStatusButton.Visibility = ViewStates.Gone;
             else if (currentScreen.ShowMyStatusButton && !currentScreen.Presented)
                 MyStatusButton.Visibility = ViewStates.Visible;
             else
                 MyStatusButton.Visibility = ViewStates.Gone;

             // The notification bar needs both the screen's permission and a current call.
             if(currentScreen.ShowNotificationBar == true && ProgramManager.CurrentCall != null)
                 MainActivity.FindViewById<LinearLayout>(Resource.Id.notificationBar).Visibility = ViewStates.Visible;
             else
                 MainActivity.FindViewById<LinearLayout>(Resource.Id.notificationBar).Visibility = ViewStates.Gone;

             // The previous screen is hidden at once, even when the change is animated, so only
             // the new root view takes part in the slide.
             if (prevScreen != null)
             {
                 prevScreen.RootView.Visibility = ViewStates.Gone;
                 prevScreen.DidDisappear();
             }

             SetNavigationBarTitle(currentScreen.Title);

             if (currentScreen.ShowTitleBar == true)
             {
                 MainActivity.FindViewById<FrameLayout>(Resource.Id.navigationBarContainer).Visibility = ViewStates.Visible;
             }
             else
             {
                 MainActivity.FindViewById<FrameLayout>(Resource.Id.navigationBarContainer).Visibility = ViewStates.Gone;
             }

             // Animated: one animation instance is started on both the animation layout and the
             // new root. The new root becomes visible and comes to the front when the animation
             // starts; without animation this happens at once.
             if (animated)
             {
                 Animation animation1 = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.slide_left_out);
                 animation1.AnimationStart += (s, e) =>
                 {
                     currentScreen.RootView.Visibility = ViewStates.Visible;
                     currentScreen.RootView.BringToFront();
                     ScreenContainer.RequestLayout();
                 };
                 View animatedView1 = MainActivity.FindViewById<LinearLayout>(Resource.Id.moveAnimationLayout);
                 View animatedView2 = currentScreen.RootView;

                 animatedView1.StartAnimation(animation1);
                 animatedView2.StartAnimation(animation1);
             }
             else
             {
                 currentScreen.RootView.Visibility = ViewStates.Visible;
                 currentScreen.RootView.BringToFront();
                 ScreenContainer.RequestLayout();
             }

             // Called straight away, without waiting for any animation to end.
             currentScreen.DidAppear();
         }

         /// <summary>
         /// Checks run in order. An open menu is only closed. With fewer than two screens, outside
         /// transfer mode the program is marked stopped, services are killed and the task moves to
         /// the back; in transfer mode, transfer mode is ended. Otherwise the top screen is popped
         /// with animation.
         /// </summary>
         public void GoBack(bool animated)
         {
             if (mainMenuActive)
             {
                 MainMenuClose();
                 return;
             }

             if (NavigationScreens.Count < 2)
             {
                 if (ProgramManager.InTransferMode == null)
                 {
                     ProgramManager.Stopped = true;
                     MainActivity.KillServices();
                     MainActivity.MoveTaskToBack(true);
                 }
                 else
                 {
                     ProgramManager.CallHandler.SetTransferMode(null);
                 }
             }
             else
             {
                 PopScreen(true);
             }
         }

         /// <summary>
         /// The back button and the menu button are never shown together. The menu button appears
         /// only on a one-screen stack outside transfer mode. A presented top screen, or one with
         /// ShowBackButton false on a deeper stack, hides both.
         /// </summary>
         public void SetMenuButton()
         {
             if (mainMenuActive || (NavigationScreens.Count > 1 && !NavigationScreens[NavigationScreens.Count - 1].Presented && NavigationScreens[NavigationScreens.Count - 1].ShowBackButton))
             {
                 ShowBackButton(true);
                 MainActivity.FindViewById<ImageButton>(Resource.Id.MainMenuButton).Visibility = ViewStates.Gone;
             }
             else
             {
                 ShowBackButton(false);

                 if (NavigationScreens.Count == 1 && ProgramManager.InTransferMode == null)
                     MainActivity.FindViewById<ImageButton>(Resource.Id.MainMenuButton).Visibility = ViewStates.Visible;
                 else
                     MainActivity.FindViewById<ImageButton>(Resource.Id.MainMenuButton).Visibility = ViewStates.Gone;
             }
         }

         /// <summary>
         /// Toggles the main menu according to mainMenuActive.
         /// </summary>
         public void MenuButtonPressed(Object sender, EventArgs e)
         {

             if (mainMenuActive == true)
             {
                 MainMenuClose();
             }
             else
             {
                 MainMenuOpen();
             }
         }
         
         /// <summary>
         /// Does nothing if the menu is already open. It closes the search keyboard and slides the
         /// menu in. It also shows the overlay that closes the menu on tap, switches to the back
         /// button and replaces the title with the localized main menu string.
         /// </summary>
         public void MainMenuOpen()
         {    
             if (mainMenuActive == false)
             {
                 (ProgramManager.PageExtensions as Pages.MyPageExtensions).CloseSearchKeyoard();

                 mainMenuActive = true;

                 Animation animation = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.slide_right_in);
                 MainMenu.Visibility = ViewStates.Visible;
                 mainMenuActive = true;
                 MainMenu.StartAnimation(animation);

                 MainMenu.Visibility = ViewStates.Visible;
                 MainActivity.FindViewById<LinearLayout>(Resource.Id.MainMenuLayoutClick).Visibility = ViewStates.Visible;
                 MainMenu.Visibility = ViewStates.Visible;

                 SetMenuButton();

                 SetNavigationBarTitle(ProgramManager.MainHandler.GetStringByKeyName("main_menu"));
             }
         }

         /// <summary>
         /// The flag and the overlay are cleared at once, but the menu panel is hidden only when
         /// its slide-out ends. The title goes back to the top screen's title, and an empty stack
         /// is skipped.
         /// </summary>
         public void MainMenuClose()
         {
             if (mainMenuActive)
             {
                 Animation animation = AnimationUtils.LoadAnimation(MainActivity, Resource.Animation.slide_right_out);
                 animation.AnimationEnd += (sender, e) =>
                 {
                     MainActivity.FindViewById<LinearLayout>(Resource.Id.MainMenuLayoutClick).Visibility = ViewStates.Gone;
                     MainMenu.Visibility = ViewStates.Gone;
                 };

                 mainMenuActive = false;
                 MainMenu.StartAnimation(animation);

                 mainMenuActive = false;
                 MainActivity.FindViewById<LinearLayout>(Resource.Id.MainMenuLayoutClick).Visibility = ViewStates.Gone;
                 SetMenuButton();

                 lock (NavigationScreens)
                 {
                     if (NavigationScreens.Count > 0)
                     { 
                         SetNavigationBarTitle(NavigationScreens[NavigationScreens.Count - 1  ].Title);
                     }
                 }
             }
         }

         /// <summary>
         /// Toggles the extension menu according to MyExtensionMenuActive.
         /// </summary>
         public void MyStatusButtonPressed(Object sender, EventArgs e)
         {

             if (MyExtensionMenuActive == true)
             {
                 MyExtensionMenuClose();
             }
             else
             {
                 MyExtensionMenuOpen();
             }
         }

         /// <summary>
         /// Opens the extension menu only if it is closed, by setting the flag and making the menu
         /// view visible.
         /// </summary>
         public void MyExtensionMenuOpen()
         {
             if (MyExtensionMenuActive == false)
             {
                 MyExtensionMenuActive = true;     
                 MainActivity.FindViewById<ScrollView>(Resource.Id.MyExtensionMenu).Visibility = ViewStates.Visible;
             }
         }

         /// <summary>
         /// Closes the extension menu only if it is open, by clearing the flag and hiding the menu
         /// view.
         /// </summary>
         public void MyExtensionMenuClose()
         {
             if (MyExtensionMenuActive)
             {
                 MyExtensionMenuActive = false;               
                 MainActivity.FindViewById<ScrollView>(Resource.Id.MyExtensionMenu).Visibility = ViewStates.Gone;
             }
         }

         /// <summary>
         /// The last page type passed to ChangePage. ChangePage also copies it to
         /// ProgramManager.ActivePageType.
         /// </summary>
         public ProgramManager.PageType CurrentPage { get; private set; }
         /// <summary>
         /// Each known page type builds its root screen and replaces the whole stack with it; only
         /// Transfer is animated. Any other page type only updates CurrentPage and ActivePageType.
         /// </summary>
         public void ChangePage(ProgramManager.PageType page)
         {
             CurrentPage = page;

             ProgramManager.ActivePageType = page;

             if(CurrentPage == ProgramManager.PageType.Call)
             {
                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageCallView, MainActivity.Resources.GetString(Resource.String.pagecalllog_title)), false, false);
             }
             else if(CurrentPage == ProgramManager.PageType.Contacts)
             {
                 PushScreen(new ExtensionScreen(MainActivity, MainActivity.PageExtensionView, MainActivity.Resources.GetString(Resource.String.lblpageextensions_title_contacts)), false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.CallLog)
             {
                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageCallLogView, MainActivity.Resources.GetString(Resource.String.page_calllogs_title)), false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.Queues)
             {
                 BarButton addQueueCall = new BarButton(MainActivity, MainActivity.Resources.GetString(Resource.String.lblpagequeue_addcall));
                 addQueueCall.Click += (sender, e) =>
                 {
                     ProgramManager.PageQueues.ShowQueueAllButtons();
                 };

                 // Rights-dependent queue elements are updated before the screen is pushed.
                 ProgramManager.PageQueues.ShowUIElementsWithRights();

                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageQueuesView, MainActivity.Resources.GetString(Resource.String.lblpagequeues_title))
                 {
                     ShowToolBar = true,
                     BottomToolBarButtons = new List<BarButton>() { addQueueCall },
                 }, false, false);

                 // The queue page is scrolled back to the top after the push, so it opens at its
                 // start.
                 MainActivity.PageQueuesView.SmoothScrollTo(0, 0);
             }
             else if (CurrentPage == ProgramManager.PageType.Settings)
             {
                 View prioritySettingsButton = MainActivity.PageSettingsView.FindViewById(Resource.Id.settingsPriorityButton);
                 // The priority button is shown only when the user holds the whitelist right. The
                 // change is applied through MainHandler.Run.
                 ProgramManager.MainHandler.Run(() =>
                 {
                     prioritySettingsButton.Visibility = ProgramManager.UserRights.GetRight(UserRights.Right.whitelist) ? ViewStates.Visible : ViewStates.Gone;
                     prioritySettingsButton.Invalidate();
                 });

                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageSettingsView, MainActivity.Resources.GetString(Resource.String.lblpagesettings_title)), false, false);
                 MainActivity.PageSettingsView.SmoothScrollTo(0, 0);
             }
             else if (CurrentPage == ProgramManager.PageType.ActiveCalls)
             {
                 PushScreen(new ActiveCallsScreen(MainActivity, MainActivity.FullActiveCallList, MainActivity.Resources.GetString(Resource.String.lblpagequeue_activecalls)), false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.Transfer)
             {
                 // The transfer screen has no back button and no notification bar, so leaving it
                 // goes through GoBack or the offline image, which end transfer mode.
                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageTransferView, MainActivity.Resources.GetString(Resource.String.transfer_title))
                 {
                     ShowNotificationBar = false,
                     ShowBackButton = false,
                 }, false, true);
             }
             else if (CurrentPage == ProgramManager.PageType.Devices)
             {
                 // Reuses the activity's single DeviceScreen instance. Because the stack is
                 // cleared first, that instance may already be on this stack, but it would throw
                 // if another controller owned it.
                 ProgramManager.DeviceHandler.DownloadDeviceProfileQueueMappings();
                 
                 PushScreen(MainActivity.DeviceScreen, false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.Callback)
             {
                 BarButton CategoryButton = new BarButton(MainActivity, Resource.Drawable.settings_servers);
                 BarButton SortButton = new BarButton(MainActivity, MainActivity.Resources.GetString(Resource.String.label_callback));

                 CategoryButton.Click += (sender, e) =>
                 {
                     ProgramManager.PageCallback.ShowFilterPopup();
                 };

                 SortButton.Click += (sender, e) =>
                 {
                     ProgramManager.PageCallback.ShowCategoryPopup();
                 };

                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageCallbackView, MainActivity.Resources.GetString(Resource.String.pagecallback_title))
                 {
                     ShowToolBar = true,
                     BottomToolBarButtons = new List<BarButton>() { CategoryButton, SortButton }
                 }, false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.Messages)
             {
                 // Bottom bar buttons depend on the sms and chat rights. With neither right, the
                 // toolbar is shown empty.
                 List<BarButton> bottomBarButtons = new List<BarButton>();

                 if (ProgramManager.UserRights.GetRight(UserRights.Right.sms))
                 {
                     BarButton smsButton = new BarButton(MainActivity, Resource.Drawable.btn_add);
                     smsButton.Click += (sender, e) =>
                     {
                         // The third argument is true for the SMS button here and false for the
                         // chat button below.
                         ProgramManager.PageMessages.SetMessagesPopup("", "", true);
                     };

                     bottomBarButtons.Add(smsButton);
                 }

                 if (ProgramManager.UserRights.GetRight(UserRights.Right.chat))
                 {
                     BarButton chatButton = new BarButton(MainActivity, Resource.Drawable.btn_email);
                     chatButton.Click += (sender, e) =>
                     {
                         ProgramManager.PageMessages.SetMessagesPopup("", "", false);
                     };

                     bottomBarButtons.Add(chatButton);
                 }

                 PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PageMessagesView, MainActivity.Resources.GetString(Resource.String.lblpagemessages_title))
                 {
                     ShowToolBar = true,
                     BottomToolBarButtons = bottomBarButtons
                 }, false, false);
             }
             else if (CurrentPage == ProgramManager.PageType.Voicemail)
             {
                 // The toolbar is built, but ShowToolBar is false, so RedrawBottomToolBar hides
                 // the bar for this screen.
                 List<BarButton> bottomBarButtons = new List<BarButton>();

                 BarButton mailboxButton = new BarButton(MainActivity, MainActivity.Resources.GetString(Resource.String.voicemail_get_more));
                 mailboxButton.Click += (sender, e) =>
                 {
                     ProgramManager.VoicemailHandler.GetMoreMessages();
                 };

                 bottomBarButtons.Add(mailboxButton);

                 // This screen is stored on the voicemail page handler before the push.
                 var voicemailScreen = new VoicemailScreen(MainActivity, MainActivity.PageVoicemailView, MainActivity.Resources.GetString(Resource.String.voicemail_title))
                 {
                     BottomToolBarButtons = bottomBarButtons,
                     ShowToolBar = false,
                 };

                 (ProgramManager.PageVoicemail as Handlers.MyPageVoicemail).voicemailScreen = voicemailScreen;

                 PushScreen(voicemailScreen, false, false);
                 // The voicemail view is made visible and redrawn after the push has shown the
                 // screen.
                 MainActivity.PageVoicemailView.Visibility = ViewStates.Visible;
                 MainActivity.PageVoicemailView.Invalidate();
             }
         }
     }
 }
