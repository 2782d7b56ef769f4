// Stand-in for Android.Views (+ Animations, InputMethods): a view tree that keeps its state and raises its
// events; nothing is measured or drawn. Behaviour worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;
using AndroidStandIn;

namespace Android.Views
{
    /// <summary>
    /// Imitates the Android view classes as a tree of objects that keeps its state and raises its
    /// events, so nothing is measured, laid out or drawn. Attaching or detaching a ViewGroup passes
    /// the change down to its children, and overlay windows are handed to the host screen.
    /// </summary>
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum OverScrollMode { Always = 0, IfContentScrolls = 1, Never = 2 }
    public enum Keycode { Back = 4, Menu = 82 }
    public enum KeyEventActions { Down = 0, Up = 1 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4 }
    public enum WindowFeatures { NoTitle = 1 }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterHorizontal = 1, CenterVertical = 16,
        Center = 17, Start = 8388611, End = 8388613, FillHorizontal = 7, FillVertical = 112, Fill = 119
    }

    [Flags]
    public enum WindowManagerFlags
    {
        NotFocusable = 8, NotTouchModal = 32, KeepScreenOn = 128, LayoutNoLimits = 512, Fullscreen = 1024,
        ShowWhenLocked = 524288, DismissKeyguard = 4194304, TurnScreenOn = 2097152
    }

    public enum WindowManagerTypes { Phone = 2002, SystemAlert = 2003, Toast = 2005, ApplicationOverlay = 2038 }

    public interface IViewParent : IJavaObject { IViewParent Parent { get; } }

    public interface IViewManager : IJavaObject
    {
        void AddView(View view, ViewGroup.LayoutParams @params);
        void RemoveView(View view);
        void UpdateViewLayout(View view, ViewGroup.LayoutParams @params);
    }

    public interface IWindowManager : IViewManager { Display DefaultDisplay { get; } }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        float x, y;
        public MotionEvent(MotionEventActions action, float x, float y) { Action = action; this.x = x; this.y = y; RawX = x; RawY = y; }
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
            => new MotionEvent(action, x, y);
        public MotionEventActions Action { get; }
        public float RawX { get; }
        public float RawY { get; }
        public float GetX() => x;
        public float GetY() => y;
    }

    public class Display : Java.Lang.Object
    {
        public void GetSize(Point outSize) { outSize.X = Host.ScreenWidth; outSize.Y = Host.ScreenHeight; }
        public int Width => Host.ScreenWidth;
        public int Height => Host.ScreenHeight;
    }

    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() : base(null) { }
        public ContextThemeWrapper(Context context, int themeResId) : base(context) { ThemeResId = themeResId; }
        public int ThemeResId { get; }
    }

    // ---------------------------------------------------------------- View
    public class View : Java.Lang.Object
    {
        internal bool attached;
        ViewGroup.LayoutParams layoutParams;
        ViewStates visibility = ViewStates.Visible;
        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;
        IOnTouchListener touchListener;
        int paddingLeft, paddingTop, paddingRight, paddingBottom;
        int lastW, lastH;
        EventHandler click;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { Layouts.ApplyView(this, attrs); }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { Layouts.ApplyView(this, attrs); }

        public const int NoId = -1;
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Context = Host.CurrentContext; }

        public Context Context { get; }
        public Resources Resources => (Context ?? Host.AppContext).Resources;
        public int Id { get; set; } = -1;
        public Java.Lang.Object Tag { get; set; }
        public ViewStates Visibility
        {
            get => visibility;
            set { bool shows = visibility != ViewStates.Visible && value == ViewStates.Visible; visibility = value; if (shows) Android.Widget.AdapterView.RefreshStale(this); }
        }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public bool Focusable { get; set; }
        public virtual bool Selected { get; set; }
        public virtual bool Pressed { get; set; }
        public float Alpha { get; set; } = 1f;
        public bool ClipToOutline { get; set; }
        public OverScrollMode OverScrollMode { get; set; }
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }
        public Drawable Background { get; set; }
        public Color BackgroundColor { get; private set; }
        public IViewParent Parent { get; internal set; }
        public bool IsAttachedToWindow => attached;
        public bool IsShown => visibility == ViewStates.Visible && (Parent == null ? attached : Parent is View p && p.IsShown);
        public IBinder WindowToken => attached ? Host.WindowToken : null;
        public View RootView { get { View v = this; while (v.Parent is View p) v = p; return v; } }
        public Animation Animation { get; private set; }

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => layoutParams;
            set { layoutParams = value; RequestLayout(); }
        }

        public int PaddingLeft => paddingLeft;
        public int PaddingTop => paddingTop;
        public int PaddingRight => paddingRight;
        public int PaddingBottom => paddingBottom;
        public void SetPadding(int left, int top, int right, int bottom) { paddingLeft = left; paddingTop = top; paddingRight = right; paddingBottom = bottom; }

        // No measuring here: a size follows from the layout params, else from the parent (the screen at the root).
        public int Width => Size(true);
        public int Height => Size(false);
        int Size(bool width)
        {
            if (visibility == ViewStates.Gone) return 0;
            int spec = layoutParams == null ? ViewGroup.LayoutParams.MatchParent : (width ? layoutParams.Width : layoutParams.Height);
            if (spec > 0) return spec;
            if (spec == ViewGroup.LayoutParams.WrapContent && !width) return (int)(48 * Host.Density);
            if (Parent is View p) return p.Size(width);
            return width ? Host.ScreenWidth : Host.ScreenHeight;
        }

        // ---- events
        public event EventHandler Click { add { click += value; Clickable = true; } remove { click -= value; } }
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;

        public void SetOnClickListener(IOnClickListener l) { clickListener = l; Clickable = true; }
        public void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; LongClickable = true; }
        public void SetOnTouchListener(IOnTouchListener l) { touchListener = l; }

        internal virtual bool HasClickHandler => click != null || clickListener != null;
        internal bool HasLongClickHandler => LongClick != null || longClickListener != null;

        public virtual bool PerformClick()
        {
            bool handled = false;
            if (clickListener != null) { clickListener.OnClick(this); handled = true; }
            if (click != null) { click(this, EventArgs.Empty); handled = true; }
            return handled;
        }

        public virtual bool PerformLongClick()
        {
            bool handled = false;
            if (longClickListener != null) handled |= longClickListener.OnLongClick(this);
            if (LongClick != null) { var e = new LongClickEventArgs(true); LongClick(this, e); handled |= e.Handled; }
            return handled;
        }

        // A touch as the device delivers it: listener first, then the view's own OnTouchEvent.
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (touchListener != null && touchListener.OnTouch(this, e)) return true;
            if (Touch != null) { var a = new TouchEventArgs(true, e); Touch(this, a); if (a.Handled) return true; }
            return OnTouchEvent(e);
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        // ---- lookup
        public View FindViewById(int id) => FindViewTraversal(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;
        public View FindViewWithTag(Java.Lang.Object tag) => Host.Walk(this).FirstOrDefault(v => Equals(v.Tag, tag));

        // ---- drawing: nothing is drawn here
        public virtual void Draw(Canvas canvas) { OnDraw(canvas); }
        protected virtual void OnDraw(Canvas canvas) { }
        public void Invalidate() { }
        public void PostInvalidate() { }
        public void RequestLayout() { }
        public void SetBackgroundColor(Color color) { BackgroundColor = color; Background = new ColorDrawable(color); }
        public void SetBackgroundResource(int resId) { Background = new BitmapDrawable(Resources, BitmapFactory.DecodeResource(Resources, resId)); }
        public void SetBackgroundDrawable(Drawable d) { Background = d; }
        public void SetFadingEdgeLength(int length) { }
        public void SetWillNotDraw(bool willNotDraw) { }
        public void BringToFront() { (Parent as ViewGroup)?.MoveToFront(this); }
        public void ClearFocus() { }
        /// <summary>
        /// This stub always returns true, while Android returns false when the view cannot take
        /// focus, for example when it is not focusable.
        /// </summary>
        public bool RequestFocus() => true;
        /// <summary>
        /// Android calls OnScrollChanged only when the scroll position actually changes; this stub
        /// calls it even when x and y are unchanged.
        /// </summary>
        public void ScrollTo(int x, int y) { int ox = ScrollX, oy = ScrollY; ScrollX = x; ScrollY = y; OnScrollChanged(x, y, ox, oy); }

        // Animations run to their end after their Duration (posted to the UI thread, as a frame would be).
        public void StartAnimation(Animation animation)
        {
            Animation = animation;
            animation?.Run(this);
        }
        public void ClearAnimation() { Animation = null; }

        // ---- hooks
        protected virtual void OnAttachedToWindow() { }
        protected virtual void OnDetachedFromWindow() { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt) { }
        protected virtual void OnOverScrolled(int scrollX, int scrollY, bool clampedX, bool clampedY) { }
        internal void DragBy(int dy) => OverScrollBy(0, dy, ScrollX, ScrollY, 0, 0, 0, Math.Abs(dy), true);   // a touch drag at the end
        protected virtual bool OverScrollBy(int deltaX, int deltaY, int scrollX, int scrollY, int scrollRangeX, int scrollRangeY,
            int maxOverScrollX, int maxOverScrollY, bool isTouchEvent)
        {
            OnOverScrolled(scrollX + deltaX, scrollY + deltaY, false, false);
            return false;
        }

        internal virtual void DispatchAttached(bool attach)
        {
            if (attached == attach) return;
            attached = attach;
            if (attach)
            {
                OnAttachedToWindow();
                int w = Width, h = Height;
                if (w != lastW || h != lastH) { OnSizeChanged(w, h, lastW, lastH); lastW = w; lastH = h; }
            }
            else OnDetachedFromWindow();
        }

        public override string ToString() => GetType().Name + (Id > 0 ? "#" + Host.IdName(Id) : "");

        // The size constants, reachable by their short name inside any view class (the app writes LayoutParams.MatchParent there).
        public static class LayoutParams
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;
        }

        public interface IOnClickListener : IJavaObject { void OnClick(View v); }
        public interface IOnLongClickListener : IJavaObject { bool OnLongClick(View v); }
        public interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    // ---------------------------------------------------------------- ViewGroup
    public abstract class ViewGroup : View, IViewParent, IViewManager
    {
        internal readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public int IndexOfChild(View child) => children.IndexOf(child);
        internal IReadOnlyList<View> Children => children;

        public void AddView(View child) => AddView(child, -1, null);
        public void AddView(View child, int index) => AddView(child, index, null);
        public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
        public void AddView(View child, int width, int height) => AddView(child, -1, new LayoutParams(width, height));
        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child == null) throw new Java.Lang.IllegalArgumentException("Cannot add a null child view to a ViewGroup");
            if (child.Parent != null)
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            LayoutParams lp = @params ?? child.LayoutParameters ?? GenerateDefaultLayoutParams();
            child.LayoutParameters = CheckLayoutParams(lp) ? lp : GenerateLayoutParams(lp);
            if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
            child.Parent = this;
            if (attached) child.DispatchAttached(true);
        }

        public virtual void RemoveView(View view)
        {
            if (view == null || !children.Remove(view)) return;
            view.Parent = null;
            if (view.attached) view.DispatchAttached(false);
        }

        public void RemoveViewAt(int index) => RemoveView(GetChildAt(index));

        public virtual void RemoveAllViews()
        {
            foreach (View v in children.ToArray()) RemoveView(v);
        }

        public void UpdateViewLayout(View view, LayoutParams @params) { view.LayoutParameters = @params; }

        internal void MoveToFront(View child)
        {
            if (children.Remove(child)) children.Add(child);
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

        /// <summary>
        /// Android hit-tests the touch and hands it to the child under it; this stub never passes a
        /// touch to any child.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (OnInterceptTouchEvent(e)) return OnTouchEvent(e);
            return base.DispatchTouchEvent(e);
        }

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        protected virtual bool CheckLayoutParams(LayoutParams p) => p != null;
        protected virtual LayoutParams GenerateLayoutParams(LayoutParams p) => p;

        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (View c in children.ToArray())
            {
                View v = c.FindViewTraversal(id);
                if (v != null) return v;
            }
            return null;
        }

        internal override void DispatchAttached(bool attach)
        {
            if (attached == attach) return;
            base.DispatchAttached(attach);
            foreach (View c in children.ToArray()) c.DispatchAttached(attach);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams m) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
            }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    // ---------------------------------------------------------------- Window, WindowManager
    public class Window : Java.Lang.Object
    {
        internal Window(Context context) { DecorView = new Android.Widget.FrameLayout(context); }
        public View DecorView { get; }
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
        public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { Flags = (Flags & ~mask) | (flags & mask); }
        public void SetSoftInputMode(SoftInput mode) { }
        /// <summary>
        /// Always null in this stub, whereas Android returns the view in the window that holds
        /// focus.
        /// </summary>
        public View CurrentFocus => null;
    }

    [Flags] public enum SoftInput { StateHidden = 2, AdjustResize = 16, AdjustPan = 32 }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
        public WindowManagerLayoutParams(int w, int h, WindowManagerTypes type, WindowManagerFlags flags, Format format) : base(w, h)
        {
            Type = type; Flags = flags; Format = format;
        }
        public WindowManagerTypes Type { get; set; }
        public WindowManagerFlags Flags { get; set; }
        public Format Format { get; set; }
        public GravityFlags Gravity { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    // The window manager puts overlay windows on the host's screen (AndroidStandIn.Host.Overlays).
    internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
        public void AddView(View view, ViewGroup.LayoutParams @params) { Host.AddOverlay(view, @params); }
        public void RemoveView(View view) { Host.RemoveOverlay(view); }
        public void UpdateViewLayout(View view, ViewGroup.LayoutParams @params) { view.LayoutParameters = @params; }
    }

    // ---------------------------------------------------------------- LayoutInflater
    public class LayoutInflater : Java.Lang.Object
    {
        internal LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Layouts.Inflate(Context, resource, root, attachToRoot);
    }
}

namespace Android.Views.Animations
{
    public enum Dimension { Absolute = 0, RelativeToSelf = 1, RelativeToParent = 2 }
    public enum RepeatMode { Restart = 1, Reverse = 2 }

    public class Animation : Java.Lang.Object
    {
        public long Duration { get; set; }
        public bool FillAfter { get; set; }
        public RepeatMode RepeatMode { get; set; }
        public int RepeatCount { get; set; }
        public event EventHandler<AnimationStartEventArgs> AnimationStart;
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;
        public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;

        // Nothing moves on this screen: an animation starts, and ends on the UI thread once its Duration has passed.
        internal void Run(View view)
        {
            AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
            // Android runs the animation frame by frame, honours RepeatCount and raises
            // AnimationRepeat. This stub ignores RepeatCount and never raises AnimationRepeat, and
            // it raises AnimationEnd only if the view still holds this animation when the delay
            // ends.
            System.Threading.Tasks.Task.Delay((int)Duration).ContinueWith(_ =>
                Host.Post(() => { if (view.Animation == this) AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this)); }));
        }

        public class AnimationStartEventArgs : EventArgs { public AnimationStartEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public class AnimationEndEventArgs : EventArgs { public AnimationEndEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
        public class AnimationRepeatEventArgs : EventArgs { public AnimationRepeatEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
    }

    public class ScaleAnimation : Animation
    {
        /// <summary>
        /// The stub ignores every argument, whereas Android scales the view between the given
        /// factors around the given pivot.
        /// </summary>
        public ScaleAnimation(float fromX, float toX, float fromY, float toY, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
    }

    public static class AnimationUtils
    {
        public static Animation LoadAnimation(Context context, int id)
        {
            if (Host.Res.Name("anim", id) == null) throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            // Android builds the animation that the XML resource describes. This stub only checks
            // that the id names an anim resource and returns a bare Animation with a Duration of
            // 0.
            return new Animation();
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    public enum ShowFlags { Implicit = 1, Forced = 2 }
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool KeyboardShown { get; private set; }
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { KeyboardShown = false; return true; }
        public bool ShowSoftInput(View view, ShowFlags flags) { KeyboardShown = true; return true; }
    }
}
