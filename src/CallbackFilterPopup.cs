/*
 * Edits a callback case filter on a screen. OnScreenLoaded builds the radio group, the status
 * checkboxes and the category list in code, and wires each layout row to a dialog. SetWithFilter
 * copies an existing filter into those rows and controls. The top-right button reads them back
 * into a new CallbackCaseFilter and asks the callback page to load cases with it. The reused
 * controls live in fields and are moved into whichever dialog is opened, so SetWithFilter must run
 * after OnScreenLoaded has created them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using solvelor.PeldaTro;
using PeldaTro.CustomViews.Implementations;
using GarneMex;
using GarneMex.Callback;

namespace PeldaTro
{
    public class CallbackFilterPopup : Screens.ScreenSolvelor
    {
        /// <summary>
        /// Shared by every open...Input method; each call replaces both fields with the newest
        /// dialog, so only the last one shown stays referenced here.
        /// </summary>
        private AlertDialog.Builder builder;
        private AlertDialog alert;

        /// <summary>
        /// Rows found in the screen layout by OnScreenLoaded; each row's Value holds the text the
        /// save handler reads back into the filter.
        /// </summary>
        private ListElementButton reference;
        private ListElementButton number;
        private ListElementButton id;
        private ListElementButton dateType;
        private ListElementButton startDate;
        private ListElementButton endDate;
        private ListElementButton status;
        private ListElementButton category;
        private ListElementButton owner;

        /// <summary>
        /// Built in code with fixed ids 1 to 4 for all, today, yesterday and custom; the save
        /// handler, the CheckedChange handler and SetWithFilter all map ranges through these ids.
        /// </summary>
        private RadioGroup dateTypes;
        private RadioButton all;
        private RadioButton today;
        private RadioButton yesterday;
        private RadioButton adjusted;

        private LinearLayout statusWrap;
        private CheckBox closed;
        private CheckBox open;

        private ScrollView categoryScroll;
        private LinearLayout categoryWrap;

        /// <summary>
        /// Used for every value shown in startDate and endDate, for example 14:30 for half past two
        /// in the afternoon; the save handler parses these strings back with DateTime.TryParse.
        /// </summary>
        private string dateFormat = "yyyy-MM-dd HH:mm";

        private Main MainActivity;

        public CallbackFilterPopup(Main activity, View rootView, string title) : base(activity, rootView, title)
        {
            this.MainActivity = activity;

            // Closes the screen without building a filter, so nothing edited here is applied.
            TopBarButton cancel = new TopBarButton(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("cancel"));
            cancel.Click += (s, e) =>
                 {
                     MainActivity.NavigationController.PopScreen(true);
                 };
            TopBarButtonsLeft = new List<TopBarButton> { cancel };

            TopBarButton save = new TopBarButton(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("case_filter"));
            save.Click += (s, e) =>
                  {
                      // A new filter is built from the current row values; the one passed to
                      // SetWithFilter is not changed.
                      CallbackCaseFilter filter = new CallbackCaseFilter();
                      filter.Id = id.Value;
                      filter.MainContact = number.Value;
                      filter.Owners = owner.Value;
                      filter.Reference = reference.Value;

                      // Radio id 1, or no radio checked, falls through to all with empty start and
                      // end dates; only id 4 fills the dates.
                      string standardDate = "all";
                      filter.StartDate = "";
                      filter.EndDate = "";
                      if (dateTypes.CheckedRadioButtonId == 2)
                      {
                          standardDate = "today";
                      }
                      else if (dateTypes.CheckedRadioButtonId == 3)
                      {
                          standardDate = "yesterday";
                      }
                      else if (dateTypes.CheckedRadioButtonId == 4)
                      {
                          standardDate = "adjusted";
                          DateTime now = DateTime.Now.ToLocalTime();

                          DateTime start;
                          // An empty or unparsable start row falls back to the current time, so a
                          // custom range always sends both dates.
                          if (DateTime.TryParse(startDate.Value, out start) == false)
                          {
                              start = now;
                          }
                          filter.StartDate = ProgramManager.DateFormatter.PBXDatabaseFormat(start);

                          DateTime end;
                          if (DateTime.TryParse(endDate.Value, out end) == false)
                          {
                              end = now;
                          }
                          filter.EndDate = ProgramManager.DateFormatter.PBXDatabaseFormat(end);
                      }
                      filter.StandardDate = standardDate;

                      List<string> categories = new List<string>();

                      // Each child here is a CheckBox made by SetWithFilter with the category id
                      // in its Tag, which is what makes the cast and the string Tag read valid.
                      lock (categoryWrap)
                      {
                          int number = categoryWrap.ChildCount;
                          for (int i = 0; i < number; i++)
                          {
                              CheckBox c = (CheckBox)categoryWrap.GetChildAt(i);
                              if (c.Checked == true)
                              {
                                  categories.Add((string)c.Tag);
                              }
                          }
                      }

                      filter.Lists = categories.ToArray();

                      // With neither box checked, the status array sent is empty.
                      List<string> ss = new List<string>();
                      if (open.Checked)
                      {
                          ss.Add("open");
                      }
                      if (closed.Checked)
                      {
                          ss.Add("closed");
                      }
                      filter.CaseStatus = ss.ToArray();

                      // The page switches to the custom filter and the screen closes only when
                      // loading reports success; on false the popup stays open with its values
                      // intact.
                      bool cCases = ProgramManager.PageCallback.LoadCasesWithFilter(filter);
                      if (cCases)
                      {
                          ProgramManager.PageCallback.SetFilter("custom");
                          MainActivity.NavigationController.PopScreen(true);
                      }
                  };
            TopBarButtonsRight = new List<TopBarButton> { save };
        }

        /// <summary>
        /// Creates the controls that are later moved into dialogs, then looks up the layout rows
        /// and attaches a click handler to each one.
        /// </summary>
        public override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            ShowMyStatusButton = false;

            all = new RadioButton(Activity);
            all.Id = 1;
            all.Text = ProgramManager.MainHandler.GetStringByKeyName("all");
            all.SetTextColor(Android.Graphics.Color.Black);

            today = new RadioButton(Activity);
            today.Id = 2;
            today.Text = ProgramManager.MainHandler.GetStringByKeyName("today");
            today.SetTextColor(Android.Graphics.Color.Black);

            yesterday = new RadioButton(Activity);
            yesterday.Id = 3;
            yesterday.Text = ProgramManager.MainHandler.GetStringByKeyName("yesterday");
            yesterday.SetTextColor(Android.Graphics.Color.Black);

            adjusted = new RadioButton(Activity);
            adjusted.Id = 4;
            adjusted.Text = ProgramManager.MainHandler.GetStringByKeyName("custom");
            adjusted.SetTextColor(Android.Graphics.Color.Black);

            // Check and CheckedRadioButtonId work with the ids set above, not with the order in
            // which the buttons are added here.
            dateTypes = new RadioGroup(Activity);
            dateTypes.AddView(all);
            dateTypes.AddView(today);
            dateTypes.AddView(yesterday);
            dateTypes.AddView(adjusted);

            open = new CheckBox(Activity);
            open.Text = ProgramManager.MainHandler.GetStringByKeyName("open_case_status");
            open.SetTextColor(Android.Graphics.Color.Black);
            closed = new CheckBox(Activity);
            closed.Text = ProgramManager.MainHandler.GetStringByKeyName("closed_case_status");
            closed.SetTextColor(Android.Graphics.Color.Black);
            statusWrap = new LinearLayout(Activity);
            statusWrap.Orientation = Orientation.Vertical;
            statusWrap.AddView(open);
            statusWrap.AddView(closed);

            categoryWrap = new LinearLayout(Activity);
            categoryWrap.Orientation = Orientation.Vertical;
            // The category checkboxes go inside a ScrollView so a long list can scroll inside its
            // dialog; SetWithFilter fills categoryWrap later.
            categoryScroll = new ScrollView(Activity);
            categoryScroll.AddView(categoryWrap);

            // Keeps the date row's text in step with the chosen radio and shows the start and end
            // rows only for id 4. SetWithFilter's Check calls fire this too, so loading an
            // adjusted filter reveals both rows. The handler uses rows assigned further down,
            // which works because nothing is checked while this method runs.
            dateTypes.CheckedChange += (s, e) =>
                {
                    if (dateTypes.CheckedRadioButtonId == 1)
                    {
                        dateType.Value = all.Text;
                    }
                    else if (dateTypes.CheckedRadioButtonId == 2)
                    {
                        dateType.Value = today.Text;
                    }
                    else if (dateTypes.CheckedRadioButtonId == 3)
                    {
                        dateType.Value = yesterday.Text;
                    }
                    else if (dateTypes.CheckedRadioButtonId == 4)
                    {
                        dateType.Value = adjusted.Text;
                    }
                    else
                    {
                        dateType.Value = all.Text;
                    }

                    if (dateTypes.CheckedRadioButtonId == 4)
                    {
                        startDate.Visibility = ViewStates.Visible;
                        endDate.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        startDate.Visibility = ViewStates.Gone;
                        endDate.Visibility = ViewStates.Gone;
                    }
                };

            reference = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_reference);
            number = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_number);
            id = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_id);
            dateType = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_date);
            startDate = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_start_date);
            endDate = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_end_date);
            status = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_status);
            category = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_category);
            owner = Activity.FindViewById<ListElementButton>(Resource.Id.callback_filter_owner);

            reference.Click += (s, e) =>
            {
                openTextInput(reference,
                ProgramManager.MainHandler.GetStringByKeyName("enter_reference"));
            };

            number.Click += (s, e) =>
            {
                openTextInput(number,
                ProgramManager.MainHandler.GetStringByKeyName("enter_number"));
            };

            id.Click += (s, e) =>
            {
                openTextInput(id,
                ProgramManager.MainHandler.GetStringByKeyName("enter_case_id"));
            };

            dateType.Click += (s, e) =>
                 {
                     openDateTypeInput();
                 };

            endDate.Click += (s, e) =>
                 {
                     openDateInput(endDate);
                 };
            startDate.Click += (s, e) =>
                  {
                      openDateInput(startDate);
                  };

            status.Click += (s, e) =>
                   {
                       openStatusInput();
                   };

            category.Click += (s, e) =>
                   {
                       openCategoryInput();
                   };

            owner.Click += (s, e) =>
                   {
                       openTextInput(owner,
                       ProgramManager.MainHandler.GetStringByKeyName("05,12,..."));
                   };
        }

        public override void OnScreenWillAppear()
        {
            base.OnScreenWillAppear();
        }

        public override void OnScreenDidDisappear()
        {
            base.OnScreenDidDisappear();
        }

        public override void OnScreenWillDisappear()
        {

            base.OnScreenWillDisappear();
        }

        /// <summary>
        /// Copies a filter into the screen's controls, replacing a null filter with a new
        /// CallbackCaseFilter; it touches controls created in OnScreenLoaded, so it must be called
        /// after that method.
        /// </summary>
        public void SetWithFilter(CallbackCaseFilter f)
        {
            if (f == null)
            {
                f = new CallbackCaseFilter();
            }

            // Only categories offered for the current extension that are also found in CategoryMap
            // get a checkbox; filter ids not offered get no box and are not sent on the next save.
            List<string> categories = ProgramManager.CallbackHandler.GetCategoriesForUser(ProgramManager.Extension);

            List<string> list = new List<string>();
            // Each array is copied to a list under a lock on that array, and the rest of the
            // method works on the copies.
            lock (f.Lists)
            {
                list = f.Lists.ToList();
            }

            List<string> caseStatus = new List<string>();
            lock (f.CaseStatus)
            {
                caseStatus = f.CaseStatus.ToList();
            }

            open.Checked = caseStatus.Contains("open");
            closed.Checked = caseStatus.Contains("closed");

            // Removes earlier checkboxes so a repeated call rebuilds the list instead of appending
            // duplicates.
            categoryWrap.RemoveAllViews();
            foreach (var item in categories)
            {
                CallbackCategory category = null;
                if (ProgramManager.CallbackHandler.CategoryMap.TryGetValue(item, out category))
                {
                    CheckBox b = new CheckBox(Activity);
                    b.Text = category.Description;
                    b.SetTextColor(Android.Graphics.Color.Black);
                    b.Tag = category.Id;
                    b.Checked = list.Contains(category.Id);
                    categoryWrap.AddView(b);
                }
            }

            reference.Value = f.Reference;
            number.Value = f.MainContact;
            id.Value = f.Id;
            owner.Value = f.Owners.ToString();

            // Unknown or missing StandardDate values select all, which mirrors the save handler
            // mapping any id other than 2 to 4 back to all.
            if (f.StandardDate == "all")
            {
                dateTypes.Check(1);
            }
            else if (f.StandardDate == "today")
            {
                dateTypes.Check(2);
            }
            else if (f.StandardDate == "yesterday")
            {
                dateTypes.Check(3);
            }
            else if (f.StandardDate == "adjusted")
            {
                dateTypes.Check(4);
            }
            else
            {
                dateTypes.Check(1);
            }

            // Start defaults to today at 00:00 and end to the current time; a filter date replaces
            // the default only when it is non-empty and parses, so an unparsable StartDate keeps
            // 00:00.
            startDate.Value = DateTime.Today.ToString(dateFormat);
            if (String.IsNullOrEmpty(f.StartDate) == false)
            {
                DateTime start;
                if (DateTime.TryParse(f.StartDate, out start))
                {
                    startDate.Value = start.ToString(dateFormat);
                }
            }

            endDate.Value = DateTime.Now.ToString(dateFormat);
            if (String.IsNullOrEmpty(f.EndDate) == false)
            {
                DateTime end;
                if (DateTime.TryParse(f.EndDate, out end))
                {
                    endDate.Value = end.ToString(dateFormat);
                }
            }
        }

        /// <summary>
        /// Shows a dialog with a text box prefilled from the row, its text selected on focus; Done
        /// copies the text into the row, and Cancel leaves the row as it was.
        /// </summary>
        private void openTextInput(ListElementButton el, string title)
        {
            builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(title);
            var input = new EditText(Activity);
            input.Text = el.Value;
            input.SetSelectAllOnFocus(true);

            builder.SetNegativeButton(Resource.String.Cancel, (s, e) => { });
            builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("done"), (s, e) =>
            {
                el.Value = input.Text;
            });

            alert = builder.Create();
            alert.SetView(input);
            alert.Show();
        }

        /// <summary>
        /// Shows the shared status checkboxes in a dialog; Done only closes it because the boxes
        /// keep their own state until the save handler reads them.
        /// </summary>
        private void openStatusInput()
        {
            builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("status"));
            builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("done"), (s, e) =>
            {
            });

            // An Android view can have only one parent, so the wrapper is detached from the dialog
            // it was shown in last time before SetView attaches it again.
            if (statusWrap.Parent != null)
            {
                if (statusWrap.Parent is ViewGroup)
                {
                    ViewGroup m = (ViewGroup)statusWrap.Parent;
                    m.RemoveView(statusWrap);
                }
            }
            alert = builder.Create();
            alert.SetView(statusWrap);
            alert.Show();
        }

        /// <summary>
        /// Works like openStatusInput but shows the scrollable category list, detaching it from its
        /// previous dialog first.
        /// </summary>
        private void openCategoryInput()
        {
            builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("categories"));
            builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("done"), (s, e) =>
            {
            });

            if (categoryScroll.Parent != null)
            {
                if (categoryScroll.Parent is ViewGroup)
                {
                    ViewGroup m = (ViewGroup)categoryScroll.Parent;
                    m.RemoveView(categoryScroll);
                }
            }
            alert = builder.Create();
            alert.SetView(categoryScroll);
            alert.Show();
        }

        /// <summary>
        /// Choosing a radio here updates the date row at once through the CheckedChange handler;
        /// Done only closes the dialog.
        /// </summary>
        private void openDateTypeInput()
        {
            builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("date_range"));
            builder.SetPositiveButton(ProgramManager.MainHandler.GetStringByKeyName("done"), (s, e) =>
            {
            });

            if (dateTypes.Parent != null)
            {
                if (dateTypes.Parent is ViewGroup)
                {
                    ViewGroup m = (ViewGroup)dateTypes.Parent;
                    m.RemoveView(dateTypes);
                }
            }
            alert = builder.Create();
            alert.SetView(dateTypes);
            alert.Show();
        }

        /// <summary>
        /// Lets the user pick a date and then a time, and writes the result into the row in
        /// dateFormat with seconds set to 0.
        /// </summary>
        private void openDateInput(ListElementButton el)
        {
            // Clears cached time zone data so that DateTime.Now below reflects the device's
            // current zone.
            TimeZoneInfo.ClearCachedData();

            DateTime now = DateTime.Now.ToLocalTime();
            DateTime date;
            // The pickers start from the row's value when it parses; an empty or unparsable value
            // starts them at the current time.
            if (el.Value != "" && DateTime.TryParse(el.Value, out date))
            {
                now = date;
            }
            DatePickerDialog picker = new DatePickerDialog(MainActivity, (sender1, dateArgs) =>
            {
                // The time picker opens only after a date is chosen and uses 24-hour mode;
                // cancelling either dialog leaves the row unchanged.
                new TimePickerDialog(MainActivity, (sender2, timeArgs) =>
                {
                    // Android's date picker counts months from 0, so March arrives as 2 and
                    // becomes 3 here, mirroring the now.Month - 1 passed in below.
                    DateTime newDate = new DateTime(
                    dateArgs.Year,
                    dateArgs.MonthOfYear + 1,
                    dateArgs.DayOfMonth,
                    timeArgs.HourOfDay,
                    timeArgs.Minute,
                    0
                    );
                    el.Value = newDate.ToString(dateFormat);
                }, now.Hour, now.Minute, true).Show();


            }, now.Year, now.Month - 1, now.Day);
            picker.Show();
        }
    }
}
