/*
 * Draws an indeterminate progress bar: two half-width colored views that sweep outward from the
 * center in a loop while the bar is shown. Show and hide requests are counted in queued.
 * ShowLoadingBar starts the looping animations only when the bar is not yet visible. When the
 * requests run out, the sweep ends with an animated fade-out. ForceHide and any failure skip
 * straight to Gone.
 */
using System;
using Android.Content;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Views.Animations;
using Android.Util;
using Android.Graphics;

namespace PeldaTro.CustomViews
{
	public class LoadingBar : RelativeLayout
	{
		ScaleAnimation myAnimation;
		ScaleAnimation myAnimation2;
		View loadingBar1;
		View loadingBar2;

		Color blue;
		Color color2;

		/// <summary>
		/// Tracks which color scheme is showing; it flips each time the second sweep ends.
		/// </summary>
		bool state;
		/// <summary>
		/// Count of show requests still open; each HideLoadingBar consumes one before any hiding
		/// happens.
		/// </summary>
		int queued;
		Context _context;

		/// <summary>
		/// True while the fade-out runs, so a second hide cannot start on top of it.
		/// </summary>
		bool hiding;

		public LoadingBar(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
		{
			
		}
		public LoadingBar(Context context,IAttributeSet attrs) : base(context,attrs)
		{
			Console.WriteLine("Create LoadingBar");

			_context = context;

			loadingBar1 = new View(context);
			loadingBar2 = new View(context);

			blue = Color.Rgb(23, 129, 193);
			color2 = Color.Rgb(153, 208, 242);

			this.AddView(loadingBar1);
			this.AddView(loadingBar2);
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			// Each bar is half the width and aligned right, so its left edge sits at the center of
			// the layout. Sizes are set here because Width is not known in the constructor.
			var loadingBarParams = new LayoutParams(Width / 2, LayoutParams.MatchParent);
			loadingBarParams.AddRule(LayoutRules.AlignParentRight);

			var loadingBarParams2 = new LayoutParams(Width / 2, LayoutParams.MatchParent);
			loadingBarParams2.AddRule(LayoutRules.AlignParentRight);

			loadingBar1.LayoutParameters = loadingBarParams;
			loadingBar2.LayoutParameters = loadingBarParams2;
			loadingBar1.Invalidate();
			loadingBar2.Invalidate();
		}

		public void ShowLoadingBar()
		{
			try
			{
				// Counted even when the bar is already visible, so every show needs a matching
				// hide.
				queued++;
				if (Visibility == ViewStates.Visible)
					return;
				Visibility = ViewStates.Visible;
				state = false;
				AddAnimation();
			}
			catch(Exception e)
			{
				ForceHide();
				Console.WriteLine("ShowLoadingBar: " + e.Message);
			}
		}
        public void AddAnimation()
        {
			// Scales X from 0 to 1 around the bar's left edge, which is the layout's center, so
			// bar 1 grows rightward. The second animation scales to -1 around the same edge,
			// mirroring bar 2 so it grows leftward.
			myAnimation = new ScaleAnimation(0, 1f, 1, 1.0f, Dimension.RelativeToSelf, 0f, Dimension.RelativeToSelf, 0.5f);
			myAnimation.Duration = 750;
			myAnimation.RepeatMode = RepeatMode.Restart;
			myAnimation.FillAfter = true;

			myAnimation2 = new ScaleAnimation(0, -1f, 1, 1.0f, Dimension.RelativeToSelf, 0f, Dimension.RelativeToSelf, 0.5f);
			myAnimation2.Duration = 750;
			myAnimation2.RepeatMode = RepeatMode.Restart;
			myAnimation2.FillAfter = true;

			loadingBar1.SetBackgroundColor(blue);
			loadingBar2.SetBackgroundColor(blue);

			SetBackgroundColor(Color.Transparent);

			myAnimation.AnimationEnd += (s, e) => {
				Console.WriteLine("END");
				// Loops only while requests remain; once queued reaches zero, the end of this
				// sweep starts the fade-out.
				if (queued > 0 && Visibility == ViewStates.Visible)
				{
					loadingBar1.StartAnimation(myAnimation);
				}
				else {
					HideTheBar(true);
				}
			};

			myAnimation2.AnimationEnd += (s, e) => {
                Console.WriteLine("END2");
				if (queued > 0 && Visibility == ViewStates.Visible)
				{
					// Bars sweep in one color over a background of the other, then the two colors
					// swap.
					if (state)
					{
						state = false;
						SetBackgroundColor(color2);
						loadingBar1.SetBackgroundColor(blue);
						loadingBar2.SetBackgroundColor(blue);
					}
					else {
						state = true;
						SetBackgroundColor(blue);
						loadingBar1.SetBackgroundColor(color2);
						loadingBar2.SetBackgroundColor(color2);
					}
					loadingBar2.StartAnimation(myAnimation2);
				}
			};

			loadingBar1.ClearAnimation();
			loadingBar2.ClearAnimation();

			loadingBar1.StartAnimation(myAnimation);
			loadingBar2.StartAnimation(myAnimation2);
		}
        public void HideLoadingBar()
		{
			// Example: Show sets queued to 1, then Hide drops it to 0 and returns, so the bar
			// fades out after the current sweep. A further Hide with queued at 0 calls ForceHide
			// and hides at once.
			if (queued > 0)
			{
				queued--;
				return;
			}

			if (Visibility == ViewStates.Visible && !hiding)
			{
				ForceHide();
			}
		}

		public void ForceHide()
		{
			queued = 0;
			HideTheBar(false);
		}
	
		private void HideTheBar(bool animated)
		{
			if (queued == 0 && !hiding)
			{
				try
				{
					if (animated)
					{
						hiding = true;
						// Loaded by resource id, with its duration overridden to 500 ms; the bar
						// only becomes Gone when it ends.
						Animation outAnimation = AnimationUtils.LoadAnimation(_context, 2130771993);
						outAnimation.Duration = 500;
						outAnimation.AnimationEnd += (s, args) =>
						{
							hiding = false;
							Visibility = ViewStates.Gone;
							loadingBar1.ClearAnimation();
							loadingBar2.ClearAnimation();
						};
						StartAnimation(outAnimation);
					}
					else {
						hiding = false;
						Visibility = ViewStates.Gone;
						loadingBar1.ClearAnimation();
						loadingBar2.ClearAnimation();
					}

				}
				catch (Exception e)
				{
					// On failure the bar goes straight to Gone so it never stays stuck on screen.
					Console.WriteLine("wx3LoadingBarView HideTheBar: " + e.Message);
					hiding = false;
					Visibility = ViewStates.Gone;
					loadingBar1.ClearAnimation();
					loadingBar2.ClearAnimation();
				}
			}
		}
	}
}
