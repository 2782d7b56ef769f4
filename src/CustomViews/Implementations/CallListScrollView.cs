/*
 * A ScrollView for the call screen that closes the keypad whenever its content scrolls. Each
 * scroll change first runs the normal ScrollView handling, then asks the call page to close its
 * keypad, and writes any exception's message to the console so nothing escapes the scroll
 * callback.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using GarneMex;

namespace PeldaTro.CustomViews.Implementations
{
	public class CallListScrollView : ScrollView
	{
		public CallListScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
			
		}
		
		public CallListScrollView(Context context) : base (context)
		{
			Initialize();
		}
		
		public CallListScrollView(Context context , IAttributeSet attrs) : base (context, attrs)
		{
			Initialize();
		}
		
		public CallListScrollView(Context context , IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize();
		}
		
		private void Initialize()
		{
		}
		
		protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
		{
			try
			{
				base.OnScrollChanged(l, t, oldl, oldt);
				
				ProgramManager.PageCall.CloseKeyPad();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
	
	
}
