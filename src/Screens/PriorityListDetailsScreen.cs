/*
 * Shows and edits one priority list. The list has two parts: extensions picked from the user's
 * contacts, and free-form named numbers. The constructor binds two RecyclerListAdapters directly
 * to the list's PriorityExtensions and PriorityNumbers collections. It also wires the header
 * toggles, the add buttons and the bottom-bar Rename/Delete buttons to dialog builders. Every
 * dialog hands its result straight to a PriorityList method, or to the page's PriorityHandler when
 * deleting. Each dialog is shown through ProgramManager.MainHandler, so callers need not be on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Adapters;
using PeldaTro.CustomViews.Implementations;
using GarneMex.Priority;
using PhoneNumbers;
using PeldaTro.Pages;
using GarneMex;
using GarneMex.Contacts;
using static solvelor.PeldaTro.Main;

namespace PeldaTro.Screens
{
    public class PriorityListDetailsScreen : ScreenSolvelor
    {
        /// <summary>
        /// The list being shown; every dialog action mutates this object rather than the adapters.
        /// </summary>
        internal PriorityList PriorityList;
        /// <summary>
        /// Bound to PriorityList.PriorityExtensions; tapping a row opens ExtensionDialog.
        /// </summary>
        internal RecyclerListAdapter<PriorityExtension> userAdapter;
        /// <summary>
        /// Bound to PriorityList.PriorityNumbers; tapping a row opens EditNumberDialog.
        /// </summary>
        internal RecyclerListAdapter<PriorityNumber> numberAdapter;
        private readonly Activity mainActivity;
        /// <summary>
        /// Owning page; its CurrentScreen is cleared when this screen disappears, and its
        /// PriorityHandler performs list deletion.
        /// </summary>
        private readonly MyPagePriority pagePriority;
        /// <summary>
        /// Notice shown in place of the extension list while automatic PBX priority is on.
        /// </summary>
        private readonly TextView pbxPrioNotice;
        private readonly TextView addUserButton;
        private readonly RecyclerView extensionsRecView;


        /// <summary>
        /// The list must be non-null, because its collections and flags are read immediately. The
        /// views are looked up in the activity or in rootView, so the layout must already be
        /// inflated and attached.
        /// </summary>
        public PriorityListDetailsScreen(MyPagePriority pagePriority, PriorityList priorityList, Activity activity,
            View rootView, string title)
            : base(activity, rootView, title)
        {
            mainActivity = activity;
            this.pagePriority = pagePriority;
            PriorityList = priorityList;
            
            pbxPrioNotice = activity.FindViewById<TextView>(Resource.Id.prioListDetails_infoTV);
            extensionsRecView = activity.FindViewById<RecyclerView>(Resource.Id.prioList_extensionsRecView);
            // Both adapters reuse the listElement_button row layout; only the bind callbacks
            // differ.
            userAdapter = new RecyclerListAdapter<PriorityExtension>(priorityList.PriorityExtensions, Resource.Layout.listElement_button, BindPriorityExtension);
            extensionsRecView.SetAdapter(userAdapter);
            extensionsRecView.SetLayoutManager(new LinearLayoutManager(activity));
            userAdapter.ItemClick += ExtensionDialog;

            var numbersRecView = activity.FindViewById<RecyclerView>(Resource.Id.prioList_numbersRecView);
            numberAdapter = new RecyclerListAdapter<PriorityNumber>(priorityList.PriorityNumbers, Resource.Layout.listElement_button,
                BindPriorityNumber);
            numbersRecView.SetAdapter(numberAdapter);
            RecyclerView.LayoutManager numbersRecViewLayoutManager = new LinearLayoutManager(activity);
            numbersRecView.SetLayoutManager(numbersRecViewLayoutManager);
            numberAdapter.ItemClick += EditNumberDialog;

            var bottomBarButtons = new List<BarButton>();
            BarButton renameListButton = new BarButton(activity.ApplicationContext, activity.GetString(Resource.String.rename));
            renameListButton.Click += (s, e) => RenameListDialog();
            BarButton deleteListButton = new BarButton(activity.ApplicationContext, activity.GetString(Resource.String.delete));
            deleteListButton.Click += (s, e) => DeleteListDialog();

            bottomBarButtons.Add(renameListButton);
            bottomBarButtons.Add(deleteListButton);

            var enabledButton = rootView.FindViewById<ListElementHeaderButton>(Resource.Id.priolistDetails_enabledList_button);
            var autoPbxButton = rootView.FindViewById<ListElementHeaderButton>(Resource.Id.priolistDetails_automaticPbxPriority_button);

            addUserButton = rootView.FindViewById<TextView>(Resource.Id.priolistDetails_addUser_button);
            addUserButton.Click += (s, e) => AddExtensionDialog();
            var addNumberButton = rootView.FindViewById<TextView>(Resource.Id.priolistDetails_addNumber_button);
            addNumberButton.Click += (s, e) => AddNumberDialog();
            var addContactButton = rootView.FindViewById<TextView>(Resource.Id.priolistDetails_addContact_button);
            addContactButton.Click += (s, e) => CreateContactsPicker();

            // The toggle calls go to the list itself, and the On/Off label text is computed only
            // once here, from the state at construction.
            enabledButton.Click += (s, e) => priorityList.ToggleListActiveStatus();
            enabledButton.Value = priorityList.Active
                ? mainActivity.GetString(Resource.String.applicationButtonOn)
                : mainActivity.Resources.GetString(Resource.String.applicationButtonOff);

            autoPbxButton.Click += (s, e) => priorityList.ToggleAutoPbxPriority();
            autoPbxButton.Value = priorityList.AutomaticPBXPriority
                ? mainActivity.GetString(Resource.String.priorityListAutoPbxPrioOn)
                : mainActivity.Resources.GetString(Resource.String.priorityListAutoPbxPrioOff);


            // The base constructor has already run, so these assignments override any defaults set
            // during OnScreenLoaded.
            ShowMyStatusButton = false;
            ShowToolBar = true;
            BottomToolBarButtons = bottomBarButtons;
            // Applies the initial visibility for the automatic-PBX state read above.
            SetAutoPbxPrioElementsVisibility();

        }
        /// <summary>
        /// When automatic PBX priority is on, the extension list and its add button are hidden and
        /// the notice is shown. When it is off, the reverse applies. The work is posted to
        /// MainHandler so it can be called from a non-UI thread.
        /// </summary>
        public void SetAutoPbxPrioElementsVisibility()
        {
            ProgramManager.MainHandler.Run(() =>
            {
                if (PriorityList.AutomaticPBXPriority)
                {
                    pbxPrioNotice.Visibility = ViewStates.Visible;
                    addUserButton.Visibility = ViewStates.Gone;
                    extensionsRecView.Visibility = ViewStates.Gone;
                }
                else
                {
                    pbxPrioNotice.Visibility = ViewStates.Gone;
                    addUserButton.Visibility = ViewStates.Visible;
                    extensionsRecView.Visibility = ViewStates.Visible;
                }

            });
        }

        private void BindPriorityNumber(View itemView, PriorityNumber entry)
        {
            var labelBtn = itemView.FindViewById<ListElementButton>(Resource.Id.listElementWithButton_button);
            labelBtn.Text = entry.Name;
            // Prefix and number are shown concatenated with no separator, e.g. prefix "0" and
            // number "123" display as "0123".
            labelBtn.Value = entry.Prefix + entry.Number;
        }
        private void BindPriorityExtension(View itemView, PriorityExtension user)
        {
            var labelBtn = itemView.FindViewById<ListElementButton>(Resource.Id.listElementWithButton_button);
            labelBtn.Text = user.Name;
            labelBtn.Value = user.Extension;
        }
        /// <summary>
        /// Clears the page's reference before the base lifecycle runs, so the page no longer points
        /// at a screen that has left.
        /// </summary>
        public override void OnScreenDidDisappear()
        {
            pagePriority.CurrentScreen = null;
            base.OnScreenDidDisappear();
        }
        /// <summary>
        /// Reuses the editNumber_dialog layout: the controls with status/reset ids are relabelled
        /// as name and number fields and prefilled with the current values.
        /// </summary>
        private void EditNumberDialog(object sender, PriorityNumber element)
        {
            AlertDialog.Builder newNumberDialog = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            newNumberDialog.SetTitle(mainActivity.GetString(Resource.String.editNumber));
            View dialogView = mainActivity.LayoutInflater.Inflate(Resource.Layout.editNumber_dialog, null, false);
            var nameLbl = dialogView.FindViewById<TextView>(Resource.Id.editNumberDialog_status);
            nameLbl.Text = mainActivity.GetString(Resource.String.name_bold);
            var enterName = dialogView.FindViewById<EditText>(Resource.Id.editNumberDialog_statusMessage);
            enterName.Hint = element.Name;
            enterName.Text = element.Name;
            var resetStatusBtn = dialogView.FindViewById<TextView>(Resource.Id.editNumberDialog_reset);
            resetStatusBtn.Text = mainActivity.GetString(Resource.String.number_bold);
            var enterNumber = dialogView.FindViewById<EditText>(Resource.Id.editNumberDialog_resetStatus);
            enterNumber.Hint = element.Prefix + element.Number;
            enterNumber.Text = element.Prefix + element.Number;
            // Save passes the old name, prefix and number together with the edited texts. The
            // number text may still contain the prefix, since it was prefilled as prefix plus
            // number. Delete removes by the original prefix and number.
            newNumberDialog.SetView(dialogView)
                .SetPositiveButton(Resource.String.save, (s, e) => PriorityList.UpdatePriorityNumber(element.Name, element.Prefix, element.Number, enterName.Text, enterNumber.Text))
                .SetNeutralButton(Resource.String.cancel, delegate {  })
                .SetNegativeButton(Resource.String.delete, (s, e) => PriorityList.RemovePriorityNumber(element.Prefix, element.Number));
            ProgramManager.MainHandler.Run(() => newNumberDialog.Show());
        }

        private void ExtensionDialog(object sender, PriorityExtension element)
        {
            var userDialogBuilder = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            userDialogBuilder.SetTitle(element.Name);

            var linearLayout = new LinearLayout(mainActivity);
            linearLayout.Orientation = Android.Widget.Orientation.Vertical;
            var extensionTV = new TextView(mainActivity);
            extensionTV.Text = mainActivity.GetString(Resource.String.phoneNumber) + "  " + element.Extension;
            extensionTV.SetTextColor(Color.DarkGray);
            var scale = mainActivity.Resources.DisplayMetrics.Density;
            // Converts 5 dp to pixels with rounding, e.g. density 2.0 gives (int)(10 + 0.5) = 10,
            // so the padding becomes 50 px left and 40 px top.
            var dp = (int)((5 * scale) + 0.5f);
            // In a checked context the multiplications throw OverflowException instead of
            // wrapping.
            checked
            {
                extensionTV.SetPadding(dp * 5, dp * 4, 0, 0);
            }
            linearLayout.AddView(extensionTV);

            userDialogBuilder.SetView(linearLayout);

            // The extension dialog only offers Cancel and Delete; an extension cannot be edited in
            // place.
            userDialogBuilder.SetNeutralButton(Resource.String.cancel, delegate { return; })
               .SetNegativeButton(Resource.String.delete, (s, e) => PriorityList.RemovePriorityExtension(element.Extension));

            ProgramManager.MainHandler.Run(() => userDialogBuilder.Show());
        }

        private void RenameListDialog()
        {
            AlertDialog.Builder renameListDialog = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            renameListDialog.SetTitle(mainActivity.GetString(Resource.String.rename));
            View dialogView = mainActivity.LayoutInflater.Inflate(Resource.Layout.editName_dialog, null, false);
            var nameLbl = dialogView.FindViewById<TextView>(Resource.Id.editNameDialog_nameLbl);
            nameLbl.Text = mainActivity.GetString(Resource.String.rename_name);
            var inputField = dialogView.FindViewById<EditText>(Resource.Id.editNameDialog_name);
            inputField.InputType = Android.Text.InputTypes.ClassText;
            inputField.Text = PriorityList.Name;
            inputField.Hint = PriorityList.Name;
            renameListDialog.SetView(dialogView);
            renameListDialog.SetNegativeButton(Resource.String.cancel, (EventHandler<DialogClickEventArgs>)delegate
            {
                return;
            });
            // The confirm button reuses the "add" string. Empty input or the unchanged name is
            // silently ignored, so RenamePriorityList is only called for a real change.
            renameListDialog.SetPositiveButton(Resource.String.add, (EventHandler<DialogClickEventArgs>)delegate
            {
                if (!String.IsNullOrEmpty(inputField.Text) && inputField.Text != PriorityList.Name)
                {
                    PriorityList.RenamePriorityList(inputField.Text);
                }
            });
            ProgramManager.MainHandler.Run(() => renameListDialog.Show());
        }

        private void DeleteListDialog()
        {
            AlertDialog.Builder deleteListDialog = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            deleteListDialog.SetTitle(mainActivity.GetString(Resource.String.currentlyEditing_delete))
                .SetMessage(mainActivity.GetString(Resource.String.confirm_delete))
                .SetNegativeButton(Resource.String.cancel, (EventHandler<DialogClickEventArgs>)delegate { return; })
                .SetPositiveButton(Resource.String.delete, (s, e) => pagePriority.PriorityHandler.RemovePriorityList(PriorityList));
            ProgramManager.MainHandler.Run(() => deleteListDialog.Show());
        }

        private void AddNumberDialog()
        {
            AlertDialog.Builder newNumberDialog = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            newNumberDialog.SetTitle(mainActivity.GetString(Resource.String.numFormalName));
            View dialogView = mainActivity.LayoutInflater.Inflate(Resource.Layout.editNumber_dialog, null, false);
            var nameLbl = dialogView.FindViewById<TextView>(Resource.Id.editNumberDialog_status);
            nameLbl.Text = mainActivity.GetString(Resource.String.name_bold);
            var enterName = dialogView.FindViewById<EditText>(Resource.Id.editNumberDialog_statusMessage);
            var resetStatusBtn = dialogView.FindViewById<TextView>(Resource.Id.editNumberDialog_reset);
            resetStatusBtn.Text = mainActivity.GetString(Resource.String.number_bold);
            var enterNumber = dialogView.FindViewById<EditText>(Resource.Id.editNumberDialog_resetStatus);
            newNumberDialog.SetView(dialogView)
                .SetNegativeButton(Resource.String.cancel, (EventHandler<DialogClickEventArgs>)delegate
                {
                    return;
                })
                .SetPositiveButton(Resource.String.add, (EventHandler<DialogClickEventArgs>)delegate
                {
                    PriorityList.AddPriorityNumber(enterName.Text, enterNumber.Text, false);
                });
            ProgramManager.MainHandler.Run(() => newNumberDialog.Show());
        }

        private void AddExtensionDialog()
        {
            var userList = new ListView(mainActivity);
            var layout = new LinearLayout(mainActivity);
            layout.Orientation = Android.Widget.Orientation.Vertical;

            // Collects the extensions already in the list, plus this device's own extension, so
            // the picker offers neither duplicates nor the user themselves.
            HashSet<string> existingListExtensions = PriorityList.PriorityExtensions.Select(e => e.Extension).ToHashSet();
            existingListExtensions.Add(ProgramManager.Extension);

            var userContacts = ProgramManager.ContactHandler.UserContacts;

            // This sorts the shared ProgramManager.ContactHandler.UserContacts list in place, so
            // its order changes for every other reader too.
            userContacts.Sort(new SortContactsOnStatus());

            // Each remaining contact becomes an unchecked CheckableObject with the extension as Id
            // and the name as Title. The confirm handler reads these two fields back when it
            // builds the new PriorityExtensions.
            var checkableObjects = userContacts
                .Where(c => !existingListExtensions.Contains(c.Extension))
                .Select(c => new CheckableObject(
                        c.Extension,
                        null,
                        c.Name, 
                        false, 
                        c)).ToList();

            var cbAdapter = new CheckBoxAdapter(mainActivity, checkableObjects);
            userList.Adapter = cbAdapter;
                
            layout.AddView(userList);
            var checkBoxAlert = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeMaterialLightDialog));
            checkBoxAlert.SetView(layout)
            .SetNeutralButton(Resource.String.cancel, (EventHandler<DialogClickEventArgs>)delegate
            {
                return;
            })
            .SetPositiveButton(Resource.String.add, (EventHandler<DialogClickEventArgs>)delegate
            {
                // Only checked rows are added. If none are checked, an empty array is passed to
                // AddPriorityExtensions.
                var checkedObjects = cbAdapter.GetCheckedObjects();
                var priorityExtensions = checkedObjects.Select(c => new PriorityExtension(c.Title, c.Id)).ToArray();
                PriorityList.AddPriorityExtensions(priorityExtensions);
            });
            var dialog = checkBoxAlert.Create();
            ProgramManager.MainHandler.Run(() => dialog.Show());
        }
        
        private void CreateContactsPicker()
        {
            Intent intent = new Intent(Intent.ActionPick, ContactsContract.CommonDataKinds.Phone.ContentUri);
            // Opens the system phone-contact picker. The chosen contact is delivered back to
            // MainActivity's activity-result callback under request code 102, not to this screen.
            MainActivity.StartActivityForResult(intent, 102); 
        }
    }
}
