/*
 * Connects an Android activity to a PriorityListHandler. It builds the handler from the device
 * locale, subscribes to its change events, and turns those events into adapter refreshes, screen
 * pushes and pops, and dialogs. ShowPriorityLists creates the list screen and the adapter that the
 * event handlers later refresh, so it has to run before list-change events arrive. Tapping a list
 * pushes a PriorityListDetailsScreen and stores it in CurrentScreen. The detail and delete
 * handlers use CurrentScreen to decide whether to act and which views to update.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Widget;
using AndroidX.RecyclerView.Widget;
using PhoneNumbers;
using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Adapters;
using PeldaTro.CustomViews.Implementations;
using PeldaTro.Screens;
using GarneMex;
using GarneMex.Pages;
using GarneMex.Priority;


namespace PeldaTro.Pages
{	
	public class MyPagePriority : PagePriority
	{

		/// <summary>
		/// Set each time a list is opened. While it is null, the delete and details-changed
		/// handlers return without touching the UI.
		/// </summary>
		internal PriorityListDetailsScreen CurrentScreen { get; set; }
		private readonly solvelor.PeldaTro.Main mainActivity;


		/// <summary>
		/// Created in ShowPriorityLists. The change handlers call NotifyDataSetChanged on it, so
		/// they depend on that method having run first.
		/// </summary>
		private RecyclerListAdapter<PriorityList> priorityListAdapter;


		public sealed override PriorityListHandler PriorityHandler { get; set; }


		public MyPagePriority(solvelor.PeldaTro.Main mainActivity)
		{
			this.mainActivity = mainActivity;
			// An empty locale country falls back to "SE", while a country such as "DE" passes
			// through unchanged. The chosen code is handed to the PriorityListHandler constructor.
			var countryCode = mainActivity.Resources.Configuration.Locale.Country == "" ? "SE" : mainActivity.Resources.Configuration.Locale.Country;
			PriorityHandler = new PriorityListHandler(countryCode);
			// Handlers that touch views wrap that work in RunOnUiThread, so the events can be
			// raised from any thread.
			this.PriorityHandler.PriorityListsChanged += PriorityListsChanged;
			this.PriorityHandler.PriorityListDeleted += PriorityListDeleted;
			this.PriorityHandler.PriorityListDetailsChanged += PriorityListDetailsChanged;
			this.PriorityHandler.InvalidNumberInput += (s, e) => { HandleBadNumber(e); };
		}

		/// <summary>
		/// Lets the user decide about a rejected number. Cancel does nothing, and the positive
		/// button calls ForceAddNumber on the same event args.
		/// </summary>
		private void HandleBadNumber(BadNumberEventArgs eventArgs)
		{
			var dialogTitle = ProgramManager.MainHandler.GetStringByKeyName("invalid_phone_number");
			// The message shows the entered number, then a blank line, then the explanation text.
			var dialogMessage = ProgramManager.MainHandler.GetStringByKeyName("number_entered") + ": " + eventArgs.Number + "\n\n";
			dialogMessage += ProgramManager.MainHandler.GetStringByKeyName("invalid_phone_number_explanation");
			var forceAdd = mainActivity.GetString(Resource.String.force_add);

			var dialogBuilder = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
			dialogBuilder.SetTitle(dialogTitle);
			dialogBuilder.SetMessage(dialogMessage);
			dialogBuilder.SetNeutralButton(Resource.String.cancels, (s, e) => { });
			dialogBuilder.SetPositiveButton(forceAdd, (s, e) => { eventArgs.ForceAddNumber(); });
			ProgramManager.MainHandler.Run(() => { dialogBuilder.Show(); });
		}

		public override void ShowPriorityLists()
		{
			// All view lookup, adapter setup and the screen push run together on the UI thread.
			mainActivity.RunOnUiThread(() =>
			{
				var recyclerView = mainActivity.FindViewById<RecyclerView>(Resource.Id.recyclerView);

				// Binds one row: the list name, plus an on or off description chosen by the list's
				// Active flag.
				void BindPriorityList(View itemView, PriorityList pList)
				{
					var button = itemView.FindViewById<ListElementButton>(Resource.Id.btnPriorityList);
					button.Text = pList.Name;
					if (pList.Active)
						button.Value = mainActivity.GetString(Resource.String.ToggleAutoRouteDescOn);
					else
						button.Value = mainActivity.GetString(Resource.String.ToggleAutoRouteDescOff);
				}
				// The adapter wraps PriorityHandler.PriorityLists directly, so
				// NotifyDataSetChanged shows whatever the handler has changed in that collection.
				priorityListAdapter = new RecyclerListAdapter<PriorityList>(PriorityHandler.PriorityLists, Resource.Layout.priority_groups_button, BindPriorityList);
				recyclerView.SetAdapter(priorityListAdapter);
				RecyclerView.LayoutManager layoutManager = new LinearLayoutManager(mainActivity);
				recyclerView.SetLayoutManager(layoutManager);
				// A tap on a row routes to ShowPriorityListDetails with the tapped PriorityList.
				priorityListAdapter.ItemClick += ShowPriorityListDetails;
				var scrollView = mainActivity.FindViewById<NestedScrollView>(Resource.Id.bodyMyPrioritysPage);
				var bottomToolBarButtons = new List<BarButton>();
				// The bottom toolbar gets a single button that opens NewListDialog.
				var addPriorityListButton = new BarButton(mainActivity.ApplicationContext, mainActivity.GetString(Resource.String.ShowAddPriorityListPopup));
				bottomToolBarButtons.Add(addPriorityListButton);
				addPriorityListButton.Click += (sender, e) => { NewListDialog(); };
				var currentScreen = new ScreenSolvelor(mainActivity, scrollView, mainActivity.Resources.GetString(Resource.String.PriorityPageHeader))
				{
					ShowMyStatusButton = false,
					ShowToolBar = true,
					BottomToolBarButtons = bottomToolBarButtons
				};

				mainActivity.NavigationController.PushScreen(currentScreen, true, true);
			});
			System.Threading.ThreadPool.QueueUserWorkItem(o =>
			{
				var phoneParser = this.PriorityHandler.PhoneParser;
				var test = phoneParser.Parse("0701112233", "SE");
			});
		}

		/// <summary>
		/// Clears rootCustomView and inflates the details layout into it before building the
		/// screen, because the screen is constructed over those inflated views. The new screen
		/// becomes CurrentScreen.
		/// </summary>
		public void ShowPriorityListDetails(object sender, PriorityList priorityList)
		{
			var detailsContainer = mainActivity.FindViewById<LinearLayout>(Resource.Id.rootCustomView);
			detailsContainer.RemoveAllViews();
			mainActivity.LayoutInflater.Inflate(Resource.Layout.priority_list_screen, detailsContainer);
			
			CurrentScreen = new PriorityListDetailsScreen(this, priorityList, mainActivity, detailsContainer, priorityList.Name);

			mainActivity.NavigationController.PushScreen(CurrentScreen, true, true);
		}

		private void PriorityListsChanged(object sender, string e)
		{
			mainActivity.RunOnUiThread(() =>
			{
				priorityListAdapter.NotifyDataSetChanged();
			});
		}

		private void PriorityListDeleted(object sender, string e)
		{
			// If no detail screen was ever opened, it returns without refreshing or popping.
			if (CurrentScreen == null) return;
			mainActivity.RunOnUiThread(() =>
			{
				priorityListAdapter.NotifyDataSetChanged();
				// Pops the detail screen to return to the lists.
				mainActivity.NavigationController.PopScreen(true);
			});
		}

		private void PriorityListDetailsChanged(object sender, PriorityDetailsEventArgs e)
		{
			if (CurrentScreen == null) return;

			switch (e.EventType)
			{
				// Adding or removing lists triggers no work here.
				case PriorityOperationType.ListAdd:
				case PriorityOperationType.ListRemove:
					break;
				case PriorityOperationType.ActiveStatusToggle:
					// The view lookup and the string choice happen on the calling thread. Only the
					// assignment and redraw run on the UI thread. For example, Active true selects
					// ToggleAutoRouteDescOn.
					var activeToggle = CurrentScreen.RootView.FindViewById<ListElementHeaderButton>(Resource.Id.priolistDetails_enabledList_button);
					var newActiveResourceValue = CurrentScreen.PriorityList.Active ? Resource.String.ToggleAutoRouteDescOn : Resource.String.ToggleAutoRouteDescOff;
					mainActivity.RunOnUiThread(() =>
					{
						activeToggle.Value = mainActivity.Resources.GetString(newActiveResourceValue);
						activeToggle.Invalidate();
						// Also refreshes the overview so that row's status text, which is bound
						// from Active, stays in step.
						priorityListAdapter.NotifyDataSetChanged();
					});
					break;
				case PriorityOperationType.AutoPbxPrioToggle:
					// Updates element visibility first, then the toggle's label. For example,
					// AutomaticPBXPriority false selects MakePrioOff.
					CurrentScreen.SetAutoPbxPrioElementsVisibility();
					var pbxPrioToggle = CurrentScreen.RootView.FindViewById<ListElementHeaderButton>(Resource.Id.priolistDetails_automaticPbxPriority_button);
					var newPbxPrioResourceValue = CurrentScreen.PriorityList.AutomaticPBXPriority ? Resource.String.MakePrioOn : Resource.String.MakePrioOff;
					mainActivity.RunOnUiThread(() =>
					{
						pbxPrioToggle.Value = mainActivity.Resources.GetString(newPbxPrioResourceValue);
						pbxPrioToggle.Invalidate();
						priorityListAdapter.NotifyDataSetChanged();
					});
					break;
				case PriorityOperationType.ListRename:
					mainActivity.RunOnUiThread(() =>
					{
						// Looks up the name view across the whole activity rather than under
						// CurrentScreen.RootView.
						mainActivity.FindViewById<TextView>(Resource.Id.btnPriorityListName).Text = e.ChangedList.Name;
						mainActivity.FindViewById<TextView>(Resource.Id.btnPriorityListName).Invalidate();
					});
					break;
				case PriorityOperationType.NumberAdd:
				case PriorityOperationType.NumberRemove:
				case PriorityOperationType.NumberUpdate:
					// Number changes refresh only the detail screen's number adapter, not the list
					// overview.
					mainActivity.RunOnUiThread(() =>
					{
						CurrentScreen.numberAdapter.NotifyDataSetChanged();
					});
					break;
				case PriorityOperationType.UserAdd:
				case PriorityOperationType.UserRemove:
					mainActivity.RunOnUiThread(() =>
					{
						// User changes refresh only the detail screen's user adapter.
						CurrentScreen.userAdapter.NotifyDataSetChanged();
					});
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Prompts for a name in an inflated dialog layout. OK passes the text to
		/// PriorityHandler.AddPriorityList, which later reports the change back through
		/// PriorityListsChanged.
		/// </summary>
		private void NewListDialog()
		{
			var newListDialog = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
			newListDialog.SetTitle(mainActivity.GetString(Resource.String.new_group));

			var dialogView = mainActivity.LayoutInflater.Inflate(Resource.Layout.priority_group_new_dialog, null);
			var infoText = dialogView.FindViewById<TextView>(Resource.Id.textViewEnterNameOrNumber);
			infoText.Text = mainActivity.GetString(Resource.String.group_name_notorious);
			var inputField = dialogView.FindViewById<EditText>(Resource.Id.editText);

			newListDialog.SetView(dialogView);
			newListDialog.SetNegativeButton(Resource.String.cancel, (sender, e) => { });
			newListDialog.SetPositiveButton(Resource.String.Ok, (sender, e) =>
			{
				// Null or empty text creates no list. Whitespace-only names still pass this check.
				if (!string.IsNullOrEmpty(inputField.Text))
					PriorityHandler.AddPriorityList(inputField.Text);
			});
			ProgramManager.MainHandler.Run(() => { newListDialog.Show(); });
		}
		/// <summary>
		/// A single-button informational dialog, where OK only dismisses it. Like the other
		/// dialogs, it is shown through ProgramManager.MainHandler.Run.
		/// </summary>
		public void ShowErrorDialog(string title,string message)
		{
			var dialogBuilder = new AlertDialog.Builder(new ContextThemeWrapper(mainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
			dialogBuilder.SetTitle(title);
			dialogBuilder.SetMessage(message);		
			dialogBuilder.SetNeutralButton(Resource.String.Ok, (s, e) => { });
			ProgramManager.MainHandler.Run(() => { dialogBuilder.Show(); });
        }
	}
}
