/*
 * A screen that holds a Conversation and shows its title; the lifecycle overrides only forward to
 * ScreenSolvelor.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using solvelor.PeldaTro;
using PeldaTro.Screens;
using GarneMex;
using GarneMex.Messages;
using Android.OS;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Runtime;
using Android.Content.Res;








namespace PeldaTro.NotInUse
{
    public class MessagesPopup : ScreenSolvelor
    {
        Conversation lConversation;


        public Conversation CurrentConversation
        {
            get { return lConversation; }
            // Setting a conversation also copies its Title to the screen, and a null value makes
            // reading lConversation.Title throw.
            set
            {
                lConversation = value;
                Title = lConversation.Title;
            }
        }

        Main MainActivity;



        public MessagesPopup(Main activity, View rootView, string title, Conversation c)
            : base(activity, rootView, title)
        {
            MainActivity = activity;
            // The field is set directly, so the constructor does not replace the title passed to
            // the base with the conversation's title.
            lConversation = c;
        }

        public override void OnScreenLoaded()
        {


            base.OnScreenLoaded();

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
   







    }
}
