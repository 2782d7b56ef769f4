/*
 * Draws a 30-dp list header for a Group: after the normal background it paints a favorite or group
 * icon near the left edge, then the group name in blue beside it. Init sets up the Paint and
 * layout and decodes bitmaps into static fields only when they are still null, so later headers
 * reuse the same bitmaps. The icon depends on GroupType, which is set only by the three-argument
 * constructor. The Group property can swap the group later.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using GarneMex.Contacts;
using GarneMex;
using Android.Graphics;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class GroupHeader : LinearLayout
	{
		private Group group;
		private static Bitmap DownArrow; //down caret
		private static Bitmap UpArrow; //up caret
		private static Bitmap Favorite;
		private static Bitmap GroupIcon;
		private Paint p = new Paint();
		/// <summary>
		/// Only the exact string "favorite" selects the favorite icon; any other value, including
		/// the default empty string, gives the group icon.
		/// </summary>
		public string GroupType = "";

		/// <summary>
		/// Skips Init and leaves group null, so Draw only logs a warning for headers built this
		/// way.
		/// </summary>
		public GroupHeader(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public GroupHeader(Context context, Group group) : base(context)
		{
			Init(context, group);
		}

		public GroupHeader(Context context, Group group, string type) : base(context)
		{
			this.GroupType = type;
			Init(context, group);
		}

		private void Init(Context context, Group group)
		{
			p.TextSize = 16 * base.Context.Resources.DisplayMetrics.Density;
			AbsListView.LayoutParams layoutParams = new AbsListView.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, (int)(30 * base.Context.Resources.DisplayMetrics.Density));
			p.AntiAlias = true;

			this.SetBackgroundResource(Resource.Drawable.bgContact);
			this.LayoutParameters = layoutParams;
			this.group = group;

			if (DownArrow == null)
			{
				DownArrow = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconwhitearrowblue);
			}
			if (UpArrow == null)
			{
				UpArrow = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconwhitearrowlist);
			}
			if (Favorite == null)
			{
				Favorite = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconFavorite);
			}
			if (GroupIcon == null)
			{
				GroupIcon = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.iconGroup);
			}
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);
			if (group != null)
			{
				if (GroupType == "favorite")
				{
					// The icon is bottom-aligned: its top is 5 dp plus the bitmap height above the
					// bottom edge, e.g. height 60 px, density 2, bitmap 20 px gives y = 60 - 10 -
					// 20 = 30.
					canvas.DrawBitmap(Favorite, 9 * base.Context.Resources.DisplayMetrics.Density, this.Height - 5 * base.Context.Resources.DisplayMetrics.Density - Favorite.Height, p);

				}
				else
				{
					canvas.DrawBitmap(GroupIcon, 9 * base.Context.Resources.DisplayMetrics.Density, this.Height - 5 * base.Context.Resources.DisplayMetrics.Density - GroupIcon.Height, p);
				}
				p.Color = Color.ParseColor("#3380AF");
				// The text baseline sits 9.5 dp above the bottom edge and 35 dp from the left, to
				// the right of the icon's 9-dp start.
				canvas.DrawText(group.Name, 35 * base.Context.Resources.DisplayMetrics.Density, Height - 9.5f * base.Context.Resources.DisplayMetrics.Density, p);
			}
			else
			{
				System.Console.WriteLine("WARNING: Missing group object in GroupHeader View");
			}
		}

		public Group Group
		{
			get
			{
				return group;
			}
			set
			{
				this.group = value;
			}

		}
	}
}
