/*
 * Builds the callback dashboard view: four filter buttons (mine, open, today, yesterday), each
 * showing a case count, plus a "showing N of M" line. A click on a button posts SelectButton onto
 * the UI thread through ProgramManager.MainHandler.Run. SelectButton builds a CallbackCaseFilter
 * and hands it to ProgramManager.PageCallback.LoadCasesWithFilter. Only when that load is accepted
 * does SetSelectedButton move the highlight, so the highlighted button follows the filter that was
 * last accepted. UpdateInfo and UpdateShowingNumber only rewrite label texts from the numbers
 * passed in, and they never touch the selection.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using PeldaTro;
using solvelor.PeldaTro;
using GarneMex;
using GarneMex.Callback;


namespace PeldaTro
{
    public class CallbackDashboard
    {
        /// <summary>
        /// Used only in the constructor, where it is the context for colour lookups.
        /// </summary>
        private Main mainActivity;

        /// <summary>
        /// A RelativeLayout created by the constructor, with the inflated callback_dashboard layout
        /// as its child; a parent must add it before the dashboard is visible.
        /// </summary>
        public RelativeLayout Root;

        private TextView showingNumber;
        /// <summary>
        /// Number labels for the four buttons. Indices 0 to 3 in SelectButton and SetSelectedButton
        /// map to my, open, today and yesterday in that order.
        /// </summary>
        private TextView my, open, today, yesterday;
        /// <summary>
        /// Caption labels under each number; they are recoloured together with the numbers.
        /// </summary>
        private TextView myText, openText, todayText, yesterdayText;
        /// <summary>
        /// Clickable containers whose background colour marks which button is selected.
        /// </summary>
        private LinearLayout myButton, openButton, todayButton, yesterdayButton;
        /// <summary>
        /// txtColor is the text colour of unselected buttons, txtColors the text colour of the
        /// selected one, and bgColor the background of unselected buttons.
        /// </summary>
        private Android.Graphics.Color txtColor;
        private Android.Graphics.Color txtColors;
        private Android.Graphics.Color bgColor;


        public CallbackDashboard(Main activity)
        {
            this.mainActivity = activity;
            LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
            RelativeLayout RootViewContainer = new RelativeLayout(activity);
            // Width matches the parent and height wraps the inflated content.
            RootViewContainer.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // Passing RootViewContainer as the root attaches the inflated views to it, which is
            // why the FindViewById calls on Root below can find them.
            inflater.Inflate(Resource.Layout.callback_dashboard, RootViewContainer);
            Root = RootViewContainer;
            // Load up control references

            showingNumber = Root.FindViewById<TextView>(Resource.Id.callback_showing_number);
            // The colours are resolved once here, and clearButtons and SetSelectedButton reuse
            // them on every selection change.
            txtColor = new Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(mainActivity, Resource.Color.textOtherColor));
            txtColors = new Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(mainActivity, Resource.Color.textSelectedColor));
            bgColor = new Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(mainActivity, Resource.Color.colorPrimary));

            my = Root.FindViewById<TextView>(Resource.Id.case_mine);
            open = Root.FindViewById<TextView>(Resource.Id.case_open);
            today = Root.FindViewById<TextView>(Resource.Id.case_today);
            yesterday = Root.FindViewById<TextView>(Resource.Id.case_yesterday);

            my.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
            open.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
            today.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
            yesterday.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);

            myText = Root.FindViewById<TextView>(Resource.Id.case_mine_text);
            openText = Root.FindViewById<TextView>(Resource.Id.case_open_text);
            todayText = Root.FindViewById<TextView>(Resource.Id.case_today_text);
            yesterdayText = Root.FindViewById<TextView>(Resource.Id.case_yesterday_text);

            myButton = Root.FindViewById<LinearLayout>(Resource.Id.case_mine_button);
            openButton = Root.FindViewById<LinearLayout>(Resource.Id.case_open_button);
            todayButton = Root.FindViewById<LinearLayout>(Resource.Id.case_today_button);
            yesterdayButton = Root.FindViewById<LinearLayout>(Resource.Id.case_yesterday_button);

            // Each handler logs the click and then posts SelectButton through MainHandler.Run,
            // which runs it on the UI thread and reports any exception. The bool that SelectButton
            // returns is discarded.
            myButton.Click += (object sender, EventArgs e) => { System.Console.WriteLine("myButton.Click"); ProgramManager.MainHandler.Run(delegate {
                SelectButton(0);
            }); };
            openButton.Click += (object sender, EventArgs e) => { System.Console.WriteLine("openButton.Click"); ProgramManager.MainHandler.Run(delegate {
                SelectButton(1);
            }); };
            todayButton.Click += (object sender, EventArgs e) => { System.Console.WriteLine("todayButton.Click"); ProgramManager.MainHandler.Run(delegate {
                SelectButton(2);
            }); };
            yesterdayButton.Click += (object sender, EventArgs e) => { System.Console.WriteLine("yesterdayButton.Click"); ProgramManager.MainHandler.Run(delegate {
                SelectButton(3);
            }); };



            // Starts the label as "0" followed by the "cases" string. Because total is 0, no "of"
            // part is added.
            UpdateShowingNumber(0, 0);

        }

        /// <summary>
        /// Resets all four buttons to the unselected look. SetSelectedButton calls it first, so
        /// that at most one button stays highlighted.
        /// </summary>
        public void clearButtons()
        {
            my.SetTextColor(txtColor);
            open.SetTextColor(txtColor);
            today.SetTextColor(txtColor);
            yesterday.SetTextColor(txtColor);

            myText.SetTextColor(txtColor);
            openText.SetTextColor(txtColor);
            todayText.SetTextColor(txtColor);
            yesterdayText.SetTextColor(txtColor);

            myButton.SetBackgroundColor(bgColor);
            openButton.SetBackgroundColor(bgColor);
            todayButton.SetBackgroundColor(bgColor);
            yesterdayButton.SetBackgroundColor(bgColor);
        }

        /// <summary>
        /// Clears every button, then highlights the one at index btn with a transparent background
        /// and txtColors. An index outside 0 to 3 returns after the clearing, which leaves no
        /// button highlighted.
        /// </summary>
        public void SetSelectedButton(int btn)
        {
            LinearLayout layout = null;
            TextView number = null;
            TextView text = null;

            clearButtons();

            if (btn == 0)
            {
                layout = myButton;
                number = my;
                text = myText;

            }
            else if (btn == 1)
            {
                layout = openButton;
                number = open;
                text = openText;
            }
            else if (btn == 2)
            {
                layout = todayButton;
                number = today;
                text = todayText;
            }
            else if (btn == 3)
            {
                layout = yesterdayButton;
                number = yesterday;
                text = yesterdayText;
            }
            else
            {
                return;
            }

            layout.SetBackgroundColor(Android.Graphics.Color.Transparent);
            number.SetTextColor(txtColors);
            text.SetTextColor(txtColors);


            return;
        }

        /// <summary>
        /// Each branch first returns false while PageCallback.LoadingWithFilter is set, so a click
        /// during a running filtered load is ignored. It returns true only when LoadCasesWithFilter
        /// accepts the filter, and only then is the highlight moved.
        /// </summary>
        public bool SelectButton(int btn)
        {
            if (btn == 0)
            {
                //get MY CASES
                if (ProgramManager.PageCallback.LoadingWithFilter)
                {
                    return false;
                }

                // "Mine" differs from "open" only by the Owners field, which is set to the current
                // ProgramManager.Extension.
                CallbackCaseFilter caseFilter = new CallbackCaseFilter();
                caseFilter.CaseStatus = new string[]
                {
                        "open"
                };
                caseFilter.Owners = ProgramManager.Extension;

                if (ProgramManager.PageCallback.LoadCasesWithFilter(caseFilter))
                {
                    SetSelectedButton(btn);
                    return true;
                }
            }
            else if (btn == 1)
            {
                if (ProgramManager.PageCallback.LoadingWithFilter)
                {
                    return false;
                }

                //get OPEN CASES
                CallbackCaseFilter caseFilter = new CallbackCaseFilter();
                caseFilter.CaseStatus = new string[]
                {
                        "open"
                };

                if (ProgramManager.PageCallback.LoadCasesWithFilter(caseFilter))
                {
                    SetSelectedButton(btn);
                    return true;
                }
            }
            else if (btn == 2)
            {

                if (ProgramManager.PageCallback.LoadingWithFilter)
                {
                    return false;
                }

                //get TODAY CASES
                CallbackCaseFilter caseFilter = new CallbackCaseFilter();
                // The date filters set no CaseStatus, so the filter is by date alone.
                caseFilter.StandardDate = "today";

                if (ProgramManager.PageCallback.LoadCasesWithFilter(caseFilter))
                {
                    SetSelectedButton(btn);
                    return true;
                }
            }
            else if (btn == 3)
            {
                if (ProgramManager.PageCallback.LoadingWithFilter)
                {
                    return false;
                }

                //get YESTERDAY CASES	
                CallbackCaseFilter caseFilter = new CallbackCaseFilter();
                caseFilter.StandardDate = "yesterday";

                if (ProgramManager.PageCallback.LoadCasesWithFilter(caseFilter))
                {
                    SetSelectedButton(btn);
                    return true;
                }
            }
            // Reached for an index outside 0 to 3, or when LoadCasesWithFilter returned false. In
            // both cases the highlight stays as it was.
            return false;
        }
        /// <summary>
        /// Writes the four counts into the number labels with ToString. The selection and the
        /// showing line are left unchanged.
        /// </summary>
        public void UpdateInfo(int myCases, int openCases, int todayCases, int yesterdayCases)
        {
            my.Text = myCases.ToString();
            open.Text = openCases.ToString();
            today.Text = todayCases.ToString();
            yesterday.Text = yesterdayCases.ToString();

        }

        /// <summary>
        /// Builds the label from localized words fetched by key name. For example, (1, 0) gives "1
        /// " plus the "callback_case" text, and (5, 20) gives "5 " plus the "cases" text, then " ",
        /// the "of" text and " 20".
        /// </summary>
        public void UpdateShowingNumber(int showing, int total)
        {
            showingNumber.Text = showing.ToString() + " " + (showing == 1 ? ProgramManager.MainHandler.GetStringByKeyName("callback_case") : ProgramManager.MainHandler.GetStringByKeyName("cases"));
            // A total of 0 leaves out the "of M" part instead of printing "of 0".
            if (total != 0)
            {
                showingNumber.Text = showingNumber.Text + " " + ProgramManager.MainHandler.GetStringByKeyName("of") + " " + total.ToString();
            }
        }
    }
}
