/*
 * Builds and drives the Android view for the callback-case list. InitAbstract posts a delegate to
 * the main handler that creates the list view, its adapter, the dashboard header, the three popups
 * and the load-more footer button. Every later override changes these objects through that same
 * main handler, so InitAbstract's delegate must have run before any of them does. Case data
 * arrives from the shared ProgramManager handlers and is only shown here; filtering and loading
 * happen elsewhere.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using GarneMex;
using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Implementations;
using GarneMex.Pages;
using GarneMex.Callback;
using solvelor;
using solvelor.PeldaTro;
using Context = Android.Content.Context;

namespace PeldaTro.Pages
{
	public class MyPageCallback : PageCallback
	{
		public CallbackAdapter ListAdapter;
		Main MainActivity;

		CallbackDashboard Dashboard;

		CallbackCasePopup casePopup;
		CallbackCategoryPopup categoryPopup;
		CallbackFilterPopup filterPopup;
		ListElementButton clearCustomFilter;
		RelativeLayout loadMore;
		/// <summary>
		/// Guards the load-more button so that a second click cannot queue another load while one
		/// is still running on the worker thread.
		/// </summary>
		bool loadingMore = false;

		public MyPageCallback(Main main)
		{
			this.MainActivity = main;
		}


		public override void InitAbstract()
		{
			CallbackCaseView.SetUpImages(MainActivity);
			// All fields set in this delegate stay null until the main handler runs it.
			ProgramManager.MainHandler.Run(delegate
				{
					ListElementButton but = new ListElementButton(MainActivity);
					but.Text = ProgramManager.MainHandler.GetStringByKeyName("load_more");
					but.Click += (s, e) =>
					{
						if (loadingMore) return;
						loadingMore = true;
						
						// The load runs on the worker thread so the UI thread is not blocked; the
						// finally block resets the flag even if LoadMoreCases throws, so the
						// button keeps working afterwards.
						ProgramManager.ThreadHandler.QueueAction(() =>
						{
							try
							{
								// Asks the page callback for 30 more cases.
								ProgramManager.PageCallback.LoadMoreCases(30, false);

							}
							finally
							{
								loadingMore = false;
							}

						});

					};


					loadMore = new RelativeLayout(MainActivity);
					loadMore.LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, AbsListView.LayoutParams.WrapContent);
					// Icon size is 20 density-independent pixels, so a density of 2.0 gives 40
					// physical pixels.
					int iconSize = (int)(MainActivity.Resources.DisplayMetrics.Density * 20);

					clearCustomFilter = MainActivity.FindViewById<ListElementButton>(Resource.Id.clearCustomFilter);
					clearCustomFilter.Image = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Drawable.icon_delete),
						iconSize, iconSize, true);
					clearCustomFilter.Click += (object sender, EventArgs e) =>
					{
						// Clicks are ignored while a filtered load is in progress.
						if (LoadingWithFilter)//is loading?
							return;
						// Index 1 is the button that SetFilter marks for the "open" filter.
						Dashboard.SelectButton(1);

					};

					ListView mRelativeListView = new ListView(MainActivity);
					ListAdapter = new CallbackAdapter(MainActivity); ;

					loadMore.AddView(but);
					MainActivity.FindViewById<LinearLayout>(Resource.Id.viewCbList).AddView(mRelativeListView);

					// The case popup starts without a case; SetThePopup assigns CurrentCase before
					// each push.
					casePopup = new CallbackCasePopup(MainActivity, MainActivity.FindViewById<ScrollView>(Resource.Id.mainCasePopup), "", null);
					categoryPopup = new CallbackCategoryPopup(MainActivity, MainActivity.FindViewById<ScrollView>(Resource.Id.mainCatPopup), ProgramManager.MainHandler.GetStringByKeyName("callback_categories"));
					filterPopup = new CallbackFilterPopup(MainActivity, MainActivity.FindViewById<ScrollView>(Resource.Id.mainFilterPopup), ProgramManager.MainHandler.GetStringByKeyName("callback_case_filter"));

					Dashboard = new CallbackDashboard(MainActivity);

					mRelativeListView.SetFadingEdgeLength(0);
					mRelativeListView.DividerHeight = 0;
					mRelativeListView.Adapter = ListAdapter;

					// Setting the dashboard as the adapter header makes it scroll with the case
					// rows.
					ListAdapter.SetHeader(Dashboard.Root);
				});


		}


		public override void AddCaseAbstract(CallbackCase cc)
		{

			ProgramManager.MainHandler.Run(delegate
			{
				ListAdapter.AddItem(cc);
			});
		}

		public override void InsertCaseAbstract(CallbackCase cc, int index)
		{
			ProgramManager.MainHandler.Run(delegate
			{
				ListAdapter.AddItem(cc, index);
			});
		}

		public override void RemoveCaseAbstract(string caseId)
		{
			CallbackCase tCase = null;
			// The case is looked up on the calling thread, and an unknown id returns without
			// posting anything.
			if (!ProgramManager.CallbackHandler.CaseMap.TryGetValue(caseId, out tCase))
			{
				return;
			}
			ProgramManager.MainHandler.Run(delegate
			{
				ListAdapter.RemoveItem(tCase.Id);
			});
		}

		public override void UpdateDashboardAbstract(int myCases, int openCases, int todayCases, int yesterdayCases)
		{
			ProgramManager.MainHandler.Run(delegate
			{
				Dashboard.UpdateInfo(myCases, openCases, todayCases, yesterdayCases);
			});

		}

		public override void SetCaseCount(int caseDownloaded, int total)
		{
			ProgramManager.MainHandler.Run(delegate
			{
				Dashboard.UpdateShowingNumber(caseDownloaded, total);
			});
		}

		public override void ClearCasesAbstract()
		{
			ProgramManager.MainHandler.Run(delegate
			{
				ListAdapter.ClearItems();
			});
		}

		/// <summary>
		/// Intentionally does nothing; an open popup is not refreshed here.
		/// </summary>
		protected override void UpdateThePopup(CallbackCase cc)
		{
		}

		public override void ClearFilter()
		{
			ProgramManager.MainHandler.Run(delegate
			{
				clearCustomFilter.Visibility = ViewStates.Gone;
				Dashboard.clearButtons();
			});
		}
		public override void SetFilter(string filter)
		{
			ProgramManager.MainHandler.Run(delegate
			{
				// Filter names map to dashboard button indexes 0 to 3. "custom" only reveals the
				// clear button, and any other value changes nothing.
				if (filter == "custom")
				{
					clearCustomFilter.Visibility = ViewStates.Visible;
				}
				else if (filter == "my")
				{
					Dashboard.SetSelectedButton(0);
				}
				else if (filter == "open")
				{
					Dashboard.SetSelectedButton(1);
				}
				else if (filter == "today")
				{
					Dashboard.SetSelectedButton(2);
				}
				else if (filter == "yesterday")
				{
					Dashboard.SetSelectedButton(3);
				}
			});
		}

		protected override void SetThePopup(CallbackCase cc)
		{
			// CurrentCase is set on the calling thread, before the push is queued on the main
			// handler.
			casePopup.CurrentCase = cc;
			ProgramManager.MainHandler.Run(delegate
			{
				MainActivity.NavigationController.PushScreen(casePopup, true, true);
			});
		}


		public override void ShowCategoryPopup()
		{
			ProgramManager.MainHandler.Run(delegate
			{
				MainActivity.NavigationController.PresentScreen(categoryPopup, true);
			});
		}

		protected override void PlayAttachmentAbstract(Attachment attachment)
		{
			attachment.PopupMediaplayer();
		}

		public override void ShowFilterPopup()
		{
			ProgramManager.MainHandler.Run(delegate
			{
				// The popup is reloaded with the current filter every time it is presented.
				filterPopup.SetWithFilter(ProgramManager.CallbackHandler.CurrentFilter);
				MainActivity.NavigationController.PresentScreen(filterPopup, true);
			});
		}

		public override void ShowLoadMoreButtonAbstract(bool show)
		{
			ProgramManager.MainHandler.Run(delegate
			{
				if (show)
				{
					// A null footer removes the load-more row.
					ListAdapter.SetFooter(loadMore);
				}
				else
				{
					ListAdapter.SetFooter(null);
				}
			});
		}
	}
}
