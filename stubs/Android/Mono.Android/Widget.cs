// Stand-in for Android.Widget, Android.Webkit and AndroidX.RecyclerView/Core.Widget: widgets keep their state and raise
// their events; list views ask their adapters for rows so the rows are children in the tree. Worked out from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using AndroidStandIn;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ScrollState { Idle = 0, TouchScroll = 1, Fling = 2 }
    public enum ToastLength { Short = 0, Long = 1 }
    public enum LayoutRules
    {
        LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignBaseline = 4, AlignLeft = 5, AlignTop = 6, AlignRight = 7,
        AlignBottom = 8, AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12,
        CenterInParent = 13, CenterHorizontal = 14, CenterVertical = 15
    }

    // ---------------------------------------------------------------- text
    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { Layouts.ApplyText(this, attrs); }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Layouts.ApplyText(this, attrs); }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public string Text
        {
            get => text;
            set
            {
                string old = text;
                string now = value ?? "";
                BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(old, 0, old.Length, now.Length));
                text = now;
                TextChanged?.Invoke(this, new TextChangedEventArgs(now, 0, old.Length, now.Length));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(now));
            }
        }

        public string Hint { get; set; }
        public InputTypes InputType { get; set; } = InputTypes.ClassText;
        public GravityFlags Gravity { get; set; }
        public float TextSize { get; set; } = 14;
        public Typeface Typeface { get; private set; } = Typeface.Default;
        public Color CurrentTextColor { get; private set; } = Color.Black;
        /// <summary>
        /// Counts only newline-separated lines, so "" gives 1 and long lines never wrap. Android's
        /// getLineCount counts the laid-out lines and gives 0 before the first layout.
        /// </summary>
        public int LineCount => text.Split('\n').Length;

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetText(int resId) { Text = Context.GetString(resId); }
        public void SetText(string text, BufferType type) { Text = text; }
        public void Append(string more) { Text = text + more; }
        public void SetHint(int resId) { Hint = Context.GetString(resId); }
        public void SetTextColor(Color color) { CurrentTextColor = color; }
        /// <summary>
        /// Keeps only the list's default color. Android keeps the whole list, and CurrentTextColor
        /// follows the view's state.
        /// </summary>
        public void SetTextColor(ColorStateList colors) { CurrentTextColor = colors.DefaultColor; }
        /// <summary>
        /// The unit is ignored and the size is stored as given, so TextSize reads back the same
        /// number. Android converts the size to pixels by the unit, and getTextSize returns pixels.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) { TextSize = size; }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { Typeface = Typeface.Create(tf, style); }
        /// <summary>
        /// This setter and the six after it have empty bodies, so line limits, sizes and compound
        /// drawables are dropped. Android applies them to the view's layout and drawing.
        /// </summary>
        public void SetSingleLine(bool singleLine) { }
        public void SetMaxLines(int maxLines) { }
        public void SetLines(int lines) { }
        public void SetHeight(int pixels) { }
        public void SetWidth(int pixels) { }
        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom) { }
        public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom) { }

        // The keyboard's action key (Done, Send, ...), as the device presses it.
        public virtual void OnEditorAction(ImeAction actionCode)
        {
            // Only raises EditorAction. Unlike Android, an unhandled Next or Done does no default
            // work such as moving focus or hiding the keyboard.
            EditorAction?.Invoke(this, new EditorActionEventArgs(true, actionCode, null));
        }

        public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        public override string ToString() => base.ToString() + " \"" + text + "\"";
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Focusable = true; }
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }
        /// <summary>
        /// No bounds check: an index outside 0..Text.Length is stored as it is, where Android
        /// throws IndexOutOfBoundsException.
        /// </summary>
        public void SetSelection(int index) { SelectionStart = SelectionEnd = index; }
        public void SetSelection(int start, int stop) { SelectionStart = start; SelectionEnd = stop; }
        /// <summary>
        /// Ignored in this stub. Android selects all the text when the view gains focus.
        /// </summary>
        public void SetSelectAllOnFocus(bool selectAllOnFocus) { }
        public void SelectAll() { SetSelection(0, Text.Length); }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Clickable = true; }
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { isChecked = Layouts.Attribute(attrs, "checked") == "true"; }
        public CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { isChecked = Layouts.Attribute(attrs, "checked") == "true"; }
        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.ChildChecked(this, value);
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public virtual void Toggle() { Checked = !Checked; }

        // A tap toggles the button, then its click listeners run.
        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        internal override bool HasClickHandler => true;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected CheckBox(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public override void Toggle() { if (!Checked) Checked = true; }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
        public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context) : base(context) { }
        public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ToggleButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    // ---------------------------------------------------------------- images
    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Drawable Drawable { get; private set; }
        public int ImageResource { get; private set; }

        public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(Resources, bm); ImageResource = 0; }
        public void SetImageResource(int resId) { ImageResource = resId; Drawable = new BitmapDrawable(Resources, BitmapFactory.DecodeResource(Resources, resId)); }
        public void SetImageDrawable(Drawable drawable) { Drawable = drawable; ImageResource = 0; }
        /// <summary>
        /// Scale type and color filter are dropped here. Android applies them when it draws the
        /// image.
        /// </summary>
        public void SetScaleType(ScaleType scaleType) { }
        public void SetColorFilter(Color color) { }

        public sealed class ScaleType : Java.Lang.Object
        {
            ScaleType() { }
            public static ScaleType FitCenter { get; } = new ScaleType();
            public static ScaleType CenterCrop { get; } = new ScaleType();
            public static ScaleType FitXy { get; } = new ScaleType();
            public static ScaleType Center { get; } = new ScaleType();
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Clickable = true; }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public int Max { get; set; } = 100;
        /// <summary>
        /// ProgressBar stores Progress unclamped. Android's setProgress clamps it to the 0..Max
        /// range (SeekBar below clamps it here too).
        /// </summary>
        public virtual int Progress { get; set; }
        public bool Indeterminate { get; set; }
    }

    public class SeekBar : ProgressBar
    {
        IOnSeekBarChangeListener listener;

        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) { listener = l; }
        public void SetProgress(int progress, bool animate) { SetProgressInternal(progress, false); }
        public override int Progress { get => base.Progress; set => SetProgressInternal(value, false); }

        // The user drags the thumb to a value.
        public void Drag(int progress)
        {
            listener?.OnStartTrackingTouch(this);
            SetProgressInternal(progress, true);
            listener?.OnStopTrackingTouch(this);
        }

        void SetProgressInternal(int progress, bool fromUser)
        {
            progress = Math.Max(0, Math.Min(Max, progress));
            if (progress == base.Progress) return;
            base.Progress = progress;
            listener?.OnProgressChanged(this, progress, fromUser);
        }

        public interface IOnSeekBarChangeListener : IJavaObject
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
            void OnStartTrackingTouch(SeekBar seekBar);
            void OnStopTrackingTouch(SeekBar seekBar);
        }
    }

    // ---------------------------------------------------------------- layouts
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { ReadOrientation(attrs); }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { ReadOrientation(attrs); }
        void ReadOrientation(IAttributeSet attrs) { if (Layouts.Attribute(attrs, "orientation") == "vertical") Orientation = Orientation.Vertical; }
        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public GravityFlags Gravity { get; private set; }
        /// <summary>
        /// WeightSum starts at 0 here. Android's default is -1, which means the sum of the
        /// children's weights.
        /// </summary>
        public float WeightSum { get; set; }
        public void SetGravity(GravityFlags gravity) { Gravity = gravity; }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
            => Orientation == Orientation.Vertical ? new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent)
                                                   : new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;
        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams l) { Weight = l.Weight; Gravity = l.Gravity; }
            }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Ignored here. Android's RelativeLayout positions its children by this gravity.
        /// </summary>
        public void SetGravity(GravityFlags gravity) { }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;
        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);

        public new class LayoutParams : MarginLayoutParams
        {
            readonly int[] rules = new int[22];
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams l) Array.Copy(l.rules, rules, rules.Length);
            }
            public void AddRule(LayoutRules verb) { rules[(int)verb] = -1; }
            public void AddRule(LayoutRules verb, int subject) { rules[(int)verb] = subject; }
            public void RemoveRule(LayoutRules verb) { rules[(int)verb] = 0; }
            /// <summary>
            /// Returns a copy, so writes to the array leave the rules unchanged. Android's getRules
            /// returns the live array.
            /// </summary>
            public int[] GetRules() => (int[])rules.Clone();
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;
        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { if (source is LayoutParams f) Gravity = f.Gravity; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public bool FillViewport { get; set; }
        /// <summary>
        /// Scrolls at once, with no animation. Android animates the scroll.
        /// </summary>
        public void SmoothScrollTo(int x, int y) { ScrollTo(x, y); }
    }

    // ---------------------------------------------------------------- adapters
    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        bool HasStableIds { get; }
        int ViewTypeCount { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        int GetItemViewType(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        void RegisterDataSetObserver(DataSetObserver observer);
        void UnregisterDataSetObserver(DataSetObserver observer);
    }

    public interface IListAdapter : IAdapter
    {
        bool AreAllItemsEnabled();
        bool IsEnabled(int position);
    }

    public interface ISpinnerAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        readonly List<DataSetObserver> observers = new List<DataSetObserver>();

        public BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int Count { get; }
        public virtual bool HasStableIds => false;
        public virtual int ViewTypeCount => 1;
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public virtual int GetItemViewType(int position) => 0;
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool AreAllItemsEnabled() => true;
        public virtual bool IsEnabled(int position) => true;
        public bool IsEmpty => Count == 0;

        /// <summary>
        /// Accepts null and duplicates, and removing an absent observer is silent. Android's
        /// DataSetObservable throws on a null or already registered observer, and on unregistering
        /// one it does not hold.
        /// </summary>
        public void RegisterDataSetObserver(DataSetObserver observer) { lock (observers) observers.Add(observer); }
        public void UnregisterDataSetObserver(DataSetObserver observer) { lock (observers) observers.Remove(observer); }

        /// <summary>
        /// Observers run here in the order they registered. Android's DataSetObservable notifies
        /// them from the last registered to the first.
        /// </summary>
        public virtual void NotifyDataSetChanged() { foreach (var o in Observers()) o.OnChanged(); }
        public virtual void NotifyDataSetInvalidated() { foreach (var o in Observers()) o.OnInvalidated(); }
        DataSetObserver[] Observers() { lock (observers) return observers.ToArray(); }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public abstract T this[int position] { get; }
    }

    public interface IExpandableListAdapter : IJavaObject
    {
        int GroupCount { get; }
        bool HasStableIds { get; }
        Java.Lang.Object GetGroup(int groupPosition);
        long GetGroupId(int groupPosition);
        int GetChildrenCount(int groupPosition);
        Java.Lang.Object GetChild(int groupPosition, int childPosition);
        long GetChildId(int groupPosition, int childPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        bool IsChildSelectable(int groupPosition, int childPosition);
        void RegisterDataSetObserver(DataSetObserver observer);
        void UnregisterDataSetObserver(DataSetObserver observer);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        readonly List<DataSetObserver> observers = new List<DataSetObserver>();

        public BaseExpandableListAdapter() { }
        protected BaseExpandableListAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int GroupCount { get; }
        public abstract bool HasStableIds { get; }
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);

        public void RegisterDataSetObserver(DataSetObserver observer) { lock (observers) observers.Add(observer); }
        public void UnregisterDataSetObserver(DataSetObserver observer) { lock (observers) observers.Remove(observer); }
        public virtual void NotifyDataSetChanged() { foreach (var o in Observers()) o.OnChanged(); }
        public virtual void NotifyDataSetInvalidated() { foreach (var o in Observers()) o.OnInvalidated(); }
        DataSetObserver[] Observers() { lock (observers) return observers.ToArray(); }
    }

    // ---------------------------------------------------------------- adapter views
    public abstract class AdapterView : ViewGroup
    {
        readonly Dictionary<View, int> rowPositions = new Dictionary<View, int>();
        bool refreshPosted;

        public AdapterView(Context context) : base(context) { }
        public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public const int InvalidPosition = -1;
        public int SelectedItemPosition { get; private set; } = InvalidPosition;
        public virtual void SetSelection(int position) { SelectedItemPosition = position; }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        // A tap on a row: the list's item click, as Android's touch handling does it.
        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return OnRowClick(view, position);
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        internal bool PerformItemLongClick(View view, int position, long id)
        {
            if (ItemLongClick == null) return false;
            var e = new ItemLongClickEventArgs(true, this, view, position, id);
            ItemLongClick(this, e);
            return e.Handled;
        }

        internal virtual bool OnRowClick(View view, int position) => false;
        internal virtual long RowId(int position) => position;

        // The rows as children: made again from the adapter on the next turn of the UI thread (a layout pass).
        internal void ScheduleRefresh()
        {
            lock (rowPositions) { if (refreshPosted) return; refreshPosted = true; }
            Host.Post(() => { lock (rowPositions) refreshPosted = false; Refresh(); });
        }

        // Android lays out only shown views: a list not shown makes its rows when it shows (or is attached).
        bool stale;
        internal static void RefreshStale(View v)
        {
            if (v is AdapterView a && a.stale) a.ScheduleRefresh();
            if (v is ViewGroup g) foreach (View c in g.children.ToArray()) RefreshStale(c);
        }

        internal override void DispatchAttached(bool attach)
        {
            base.DispatchAttached(attach);
            if (attach && stale) ScheduleRefresh();
        }

        internal void Refresh()
        {
            if (!IsShown) { stale = true; return; }
            stale = false;
            foreach (View v in children.ToArray()) RemoveView(v);
            rowPositions.Clear();
            int position = 0;
            foreach (View row in MakeRows())
            {
                if (row == null) throw new NullReferenceException(GetType().Name + ": the adapter returned a null view");
                if (row.Parent is ViewGroup old) old.RemoveView(row);
                base.AddView(row, -1, row.LayoutParameters ?? new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
                rowPositions[row] = position++;
            }
        }

        internal abstract IEnumerable<View> MakeRows();

        internal int PositionOf(View row) => rowPositions.TryGetValue(row, out int p) ? p : InvalidPosition;

        public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
            => throw new NotSupportedException("addView(View, LayoutParams) is not supported in AdapterView");
        public override void RemoveAllViews() => throw new NotSupportedException("removeAllViews() is not supported in AdapterView");

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        internal sealed class Observer : DataSetObserver
        {
            readonly AdapterView view;
            public Observer(AdapterView v) { view = v; }
            public override void OnChanged() => view.ScheduleRefresh();
            public override void OnInvalidated() => view.ScheduleRefresh();
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) { Handled = handled; Parent = parent; View = view; Position = position; Id = id; }
            public bool Handled { get; set; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        T adapter;
        Observer observer;

        public AdapterView(Context context) : base(context) { }
        public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual T Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null && observer != null) adapter.UnregisterDataSetObserver(observer);
                adapter = value;
                if (adapter != null) adapter.RegisterDataSetObserver(observer ?? (observer = new Observer(this)));
                ScheduleRefresh();
            }
        }

        internal override long RowId(int position) => adapter?.GetItemId(position) ?? position;

        internal override IEnumerable<View> MakeRows()
        {
            T a = adapter;
            if (a == null) yield break;
            int n = a.Count;
            // Every row is made in one pass with convertView always null, so adapters that reuse
            // convertView never get one. Android makes only the rows on screen and passes recycled
            // views back.
            for (int i = 0; i < n; i++) yield return a.GetView(i, null, this);
        }
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        public AbsListView(Context context) : base(context) { }
        public AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged;
        public event EventHandler<ScrollEventArgs> Scroll;

        /// <summary>
        /// Every row is a child, so all rows count as visible here: the first is always 0 and the
        /// last is the final row. Android reports only the rows on screen.
        /// </summary>
        public int FirstVisiblePosition => 0;
        public int LastVisiblePosition => ChildCount - 1;
        /// <summary>
        /// Ignored here. Android scrolls the list to the position.
        /// </summary>
        public void SmoothScrollToPosition(int position) { }

        // The user scrolls the list: Touch, then Idle.
        public void ScrollBy(int rows)
        {
            ScrollStateChanged?.Invoke(this, new ScrollStateChangedEventArgs(this, ScrollState.TouchScroll));
            Scroll?.Invoke(this, new ScrollEventArgs(this, 0, ChildCount, ChildCount));
            ScrollStateChanged?.Invoke(this, new ScrollStateChangedEventArgs(this, ScrollState.Idle));
        }

        public class ScrollStateChangedEventArgs : EventArgs
        {
            public ScrollStateChangedEventArgs(AbsListView view, ScrollState scrollState) { View = view; ScrollState = scrollState; }
            public AbsListView View { get; }
            public ScrollState ScrollState { get; }
        }

        public class ScrollEventArgs : EventArgs
        {
            public ScrollEventArgs(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            { View = view; FirstVisibleItem = firstVisibleItem; VisibleItemCount = visibleItemCount; TotalItemCount = totalItemCount; }
            public AbsListView View { get; }
            public int FirstVisibleItem { get; }
            public int VisibleItemCount { get; }
            public int TotalItemCount { get; }
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// defStyleAttr is dropped here, where Android applies that style.
        /// </summary>
        public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int DividerHeight { get; set; }
        public Drawable Divider { get; set; }
        public bool ItemsCanFocus { get; set; }
    }

    public class ExpandableListView : ListView
    {
        IExpandableListAdapter adapter;
        Observer observer;
        readonly HashSet<int> expanded = new HashSet<int>();
        readonly List<(int group, int child)> rowKeys = new List<(int, int)>();

        public ExpandableListView(Context context) : base(context) { }
        public ExpandableListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ExpandableListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<GroupExpandEventArgs> GroupExpand;
        public event EventHandler<GroupCollapseEventArgs> GroupCollapse;
        public event EventHandler<GroupClickEventArgs> GroupClick;
        public event EventHandler<ChildClickEventArgs> ChildClick;

        public IExpandableListAdapter ExpandableListAdapter => adapter;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            if (this.adapter != null && observer != null) this.adapter.UnregisterDataSetObserver(observer);
            this.adapter = adapter;
            if (adapter != null) adapter.RegisterDataSetObserver(observer ?? (observer = new Observer(this)));
            ScheduleRefresh();
        }

        /// <summary>
        /// Both indicators are ignored here. Android draws them beside the group and child rows.
        /// </summary>
        public void SetGroupIndicator(Drawable groupIndicator) { }
        public void SetChildIndicator(Drawable childIndicator) { }
        public bool IsGroupExpanded(int groupPosition) { lock (expanded) return expanded.Contains(groupPosition); }

        public bool ExpandGroup(int groupPosition)
        {
            lock (expanded) if (!expanded.Add(groupPosition)) return false;
            GroupExpand?.Invoke(this, new GroupExpandEventArgs(groupPosition));
            ScheduleRefresh();
            return true;
        }

        public bool CollapseGroup(int groupPosition)
        {
            lock (expanded) if (!expanded.Remove(groupPosition)) return false;
            GroupCollapse?.Invoke(this, new GroupCollapseEventArgs(groupPosition));
            ScheduleRefresh();
            return true;
        }

        internal override IEnumerable<View> MakeRows()
        {
            var rows = new List<View>();
            rowKeys.Clear();
            IExpandableListAdapter a = adapter;
            if (a == null) return rows;
            int groups = a.GroupCount;
            for (int g = 0; g < groups; g++)
            {
                bool open = IsGroupExpanded(g);
                rows.Add(a.GetGroupView(g, open, null, this));
                rowKeys.Add((g, -1));
                if (!open) continue;
                int n = a.GetChildrenCount(g);
                for (int c = 0; c < n; c++)
                {
                    rows.Add(a.GetChildView(g, c, c == n - 1, null, this));
                    rowKeys.Add((g, c));
                }
            }
            return rows;
        }

        // A tap on a group row opens or closes it; on a child row raises ChildClick.
        internal override bool OnRowClick(View view, int position)
        {
            if (position < 0 || position >= rowKeys.Count) return false;
            var (g, c) = rowKeys[position];
            if (c < 0)
            {
                if (GroupClick != null)
                {
                    var e = new GroupClickEventArgs(this, view, g, adapter.GetGroupId(g));
                    GroupClick(this, e);
                    if (e.Handled) return true;
                }
                if (IsGroupExpanded(g)) CollapseGroup(g); else ExpandGroup(g);
                return true;
            }
            if (ChildClick == null) return false;
            var ce = new ChildClickEventArgs(true, this, view, g, c, adapter.GetChildId(g, c));
            ChildClick(this, ce);
            return ce.Handled;
        }

        public class GroupExpandEventArgs : EventArgs { public GroupExpandEventArgs(int groupPosition) { GroupPosition = groupPosition; } public int GroupPosition { get; } }
        public class GroupCollapseEventArgs : EventArgs { public GroupCollapseEventArgs(int groupPosition) { GroupPosition = groupPosition; } public int GroupPosition { get; } }

        public class GroupClickEventArgs : EventArgs
        {
            public GroupClickEventArgs(ExpandableListView parent, View clickedView, int groupPosition, long id) { Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; Id = id; }
            public bool Handled { get; set; }
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public long Id { get; }
        }

        public class ChildClickEventArgs : EventArgs
        {
            public ChildClickEventArgs(bool handled, ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id)
            { Handled = handled; Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; ChildPosition = childPosition; Id = id; }
            public bool Handled { get; set; }
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public int ChildPosition { get; }
            public long Id { get; }
        }
    }

    public class Spinner : AdapterView<ISpinnerAdapter>
    {
        public Spinner(Context context) : base(context) { }
        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>
        /// Raises ItemSelected at once on every call, also for the position already selected, with
        /// a null view and the position as id. Android reports a selection after the next layout
        /// and only when it changes. Android also selects the first item once a non-empty adapter
        /// is set, while this stub keeps InvalidPosition until SetSelection.
        /// </summary>
        public override void SetSelection(int position)
        {
            base.SetSelection(position);
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public class RadioGroup : LinearLayout
    {
        bool updating;

        public RadioGroup(Context context) : base(context) { Orientation = Orientation.Vertical; }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { if (Layouts.Attribute(attrs, "orientation") != "horizontal") Orientation = Orientation.Vertical; }

        public int CheckedRadioButtonId { get; private set; } = -1;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public void Check(int id)
        {
            if (id != -1 && id == CheckedRadioButtonId) return;
            if (id != -1 && FindViewById(id) is RadioButton b) { b.Checked = true; return; }
            SetChecked(id);
        }

        public void ClearCheck() => Check(-1);

        internal void ChildChecked(CompoundButton button, bool isChecked)
        {
            if (updating || !isChecked) return;
            SetChecked(button.Id);
        }

        void SetChecked(int id)
        {
            updating = true;
            try
            {
                foreach (View v in Children)
                    if (v is RadioButton r && r.Id != id && r.Checked) r.Checked = false;
            }
            finally { updating = false; }
            CheckedRadioButtonId = id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(id));
        }

        static int nextGeneratedId = 1;   // as View.generateViewId: 1, 2, 3, ... in the process

        public override void AddView(View child, int index, ViewGroup.LayoutParams @params)
        {
            if (child is RadioButton && child.Id == View.NoId) child.Id = System.Threading.Interlocked.Increment(ref nextGeneratedId) - 1;   // a button without id gets a generated one
            base.AddView(child, index, @params);
            if (child is RadioButton r && r.Checked) ChildChecked(r, true);
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }

    public class ListPopupWindow : Java.Lang.Object
    {
        public ListPopupWindow(Context context) { }
        public const int MatchParent = -1;
        public const int WrapContent = -2;
    }

    // ---------------------------------------------------------------- toast
    public class Toast : Java.Lang.Object
    {
        Toast(string text, ToastLength duration) { Text = text; Duration = duration; }
        public string Text { get; private set; }
        public ToastLength Duration { get; set; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId), duration);
        public void SetText(string text) { Text = text; }
        public void Show() => Host.ShowToast(Text);
        /// <summary>
        /// Does nothing here. Android hides the toast if it is showing, or drops it if it has not
        /// yet shown.
        /// </summary>
        public void Cancel() { }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public interface IWebResourceRequest : IJavaObject
    {
        Android.Net.Uri Url { get; }
        string Method { get; }
        bool IsForMainFrame { get; }
        bool HasGesture { get; }
        IDictionary<string, string> RequestHeaders { get; }
    }

    internal sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, string method) { Url = Android.Net.Uri.Parse(url); Method = method; }
        public Android.Net.Uri Url { get; }
        public string Method { get; }
        public bool IsForMainFrame => true;
        public bool HasGesture => true;
        public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>();
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/80.0 Mobile Safari/537.36";
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public void SetSupportZoom(bool support) { }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public WebViewClient() { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnLoadResource(WebView view, string url) { }
        public virtual void OnPageCommitVisible(WebView view, string url) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebChromeClient : Java.Lang.Object { }

    // A WebView here runs no script: it records what it is asked to load, fetches http(s) pages (following the
    // server's redirects, with its own cookies), reports each load to its WebViewClient with the page the server
    // ended on, keeps that page's text for the screen, and keeps the objects given to AddJavascriptInterface for
    // the device to call.
    public class WebView : ViewGroup
    {
        WebViewClient client = new WebViewClient();
        readonly Dictionary<string, Java.Lang.Object> jsObjects = new Dictionary<string, Java.Lang.Object>();

        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public sealed class Load
        {
            internal Load(string url, byte[] postData) { Url = url; PostData = postData; }
            public string Url { get; }
            public byte[] PostData { get; }
            public override string ToString() => PostData == null ? Url : "POST " + Url + " " + System.Text.Encoding.UTF8.GetString(PostData);
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public List<Load> Loads { get; } = new List<Load>();
        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces => jsObjects;
        public WebViewClient WebViewClient => client;

        public void SetWebViewClient(WebViewClient client) { this.client = client ?? new WebViewClient(); }
        public void SetWebChromeClient(WebChromeClient client) { }
        public void AddJavascriptInterface(Java.Lang.Object @object, string name) { lock (jsObjects) jsObjects[name] = @object; }
        public void RemoveJavascriptInterface(string name) { lock (jsObjects) jsObjects.Remove(name); }
        /// <summary>
        /// ClearCache, ClearHistory and StopLoading have empty bodies. StopLoading in particular
        /// does not cancel a fetch already running, and that fetch's callbacks still arrive unless
        /// a newer load has superseded it.
        /// </summary>
        public void ClearCache(bool includeDiskFiles) { }
        public void ClearHistory() { }
        public void StopLoading() { }
        public void Reload() { if (Url != null) LoadUrl(Url); }

        public void LoadUrl(string url) => Start(url, null);
        /// <summary>
        /// The extra headers are dropped here. Android sends them with the request.
        /// </summary>
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders) => Start(url, null);
        public void PostUrl(string url, byte[] postData) => Start(url, postData);

        void Start(string url, byte[] postData)
        {
            int load;
            lock (Loads) { Loads.Add(new Load(url, postData)); load = Loads.Count; }
            Host.Log("webview: " + (postData == null ? "GET " : "POST ") + url);
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string shown = Fetch(url, postData, out string text);
                Host.Post(() =>
                {
                    lock (Loads) if (load != Loads.Count) return;   // a newer load replaced this one
                    Url = shown;
                    PageText = text;
                    // OnPageStarted runs only after the fetch ends, together with the other three
                    // callbacks, where Android calls onPageStarted as loading begins. A failed
                    // fetch also ends in OnPageFinished, with the error message as PageText and
                    // the requested URL kept.
                    client.OnPageStarted(this, url, null);
                    client.OnLoadResource(this, url);
                    client.OnPageCommitVisible(this, shown);
                    client.OnPageFinished(this, shown);
                });
            });
        }

        /// <summary>The visible text of the page on show (tags and scripts left out).</summary>
        public string PageText { get; private set; }
        static readonly System.Net.CookieContainer cookies = new System.Net.CookieContainer();

        // Fetches the page (through the device's proxy) and returns the URL the server ended on.
        static string Fetch(string url, byte[] postData, out string text)
        {
            text = null;
            // Other schemes, such as file, data and about, are not loaded: the URL is kept with no
            // page text, where Android would load it.
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) return url;
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.CookieContainer = cookies;
                if (postData != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    using (var s = req.GetRequestStream()) s.Write(postData, 0, postData.Length);
                }
                using (var resp = req.GetResponse())
                using (var r = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    string html = System.Text.RegularExpressions.Regex.Replace(r.ReadToEnd(), "<script.*?</script>|<[^>]*>", " ",
                        System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    text = System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(html), @"\s+", " ").Trim();
                    return resp.ResponseUri.ToString();
                }
            }
            catch (System.Net.WebException e) { text = e.Message; return url; }
        }

        // The page navigates (a link or a redirect): the client may take it over, else the view loads it.
        public void Navigate(string url)
        {
            Host.Post(() =>
            {
                if (!client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url, "GET"))) LoadUrl(url);
            });
        }

        // What the page's script does: call a [JavascriptInterface] method of an object added under NAME.
        public object CallJavascriptInterface(string name, string method, params string[] args)
        {
            Java.Lang.Object target;
            lock (jsObjects) if (!jsObjects.TryGetValue(name, out target)) throw new KeyNotFoundException("no JavaScript interface named " + name);
            MethodInfo m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(mi => mi.GetCustomAttribute<JavascriptInterfaceAttribute>() != null && mi.GetParameters().Length == args.Length
                    && (mi.Name == method || mi.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method));
            if (m == null) throw new MissingMethodException(name + "." + method);
            object[] values = m.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            try { return m.Invoke(target, values); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}

namespace AndroidX.Core.Widget
{
    public class NestedScrollView : Android.Widget.FrameLayout
    {
        public NestedScrollView(Context context) : base(context) { }
        public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// Jumps at once with no animation, like ScrollView above. Android animates the scroll.
        /// </summary>
        public void SmoothScrollTo(int x, int y) { ScrollTo(x, y); }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        Adapter adapter;
        readonly Dictionary<View, ViewHolder> holders = new Dictionary<View, ViewHolder>();
        bool refreshPosted;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public Adapter GetAdapter() => adapter;
        public LayoutManager GetLayoutManager() => layoutManager;
        LayoutManager layoutManager;
        public bool NestedScrollingEnabled { get; set; } = true;
        public bool HasFixedSize { get; private set; }
        public void SetHasFixedSize(bool hasFixedSize) { HasFixedSize = hasFixedSize; }

        public void SetAdapter(Adapter adapter)
        {
            this.adapter?.views.Remove(this);
            this.adapter = adapter;
            adapter?.views.Add(this);
            ScheduleRefresh();
        }

        public void SetLayoutManager(LayoutManager layout) { layoutManager = layout; ScheduleRefresh(); }

        internal void ScheduleRefresh()
        {
            lock (holders) { if (refreshPosted) return; refreshPosted = true; }
            Host.Post(() => { lock (holders) refreshPosted = false; Refresh(); });
        }

        // Rows are made only once a layout manager is set, as on Android.
        void Refresh()
        {
            foreach (View v in Children.ToArray()) base.RemoveView(v);
            holders.Clear();
            Adapter a = adapter;
            if (a == null || layoutManager == null) return;
            int n = a.ItemCount;
            // Every item gets a new holder, created and bound in one pass, and any Notify call
            // rebuilds all rows. Android's RecyclerView binds only the items on screen and reuses
            // holders across changes.
            for (int i = 0; i < n; i++)
            {
                ViewHolder h = a.OnCreateViewHolder(this, a.GetItemViewType(i));
                h.position = i;
                a.OnBindViewHolder(h, i);
                if (h.ItemView.Parent is ViewGroup old) old.RemoveView(h.ItemView);
                base.AddView(h.ItemView, -1, h.ItemView.LayoutParameters ?? new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
                holders[h.ItemView] = h;
            }
        }

        public ViewHolder GetChildViewHolder(View child) => holders.TryGetValue(child, out ViewHolder h) ? h : null;

        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;
        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> views = new List<RecyclerView>();

            public Adapter() { }
            protected Adapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public virtual long GetItemId(int position) => -1;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            void Changed() { foreach (RecyclerView r in views.ToArray()) r.ScheduleRefresh(); }
            public void NotifyDataSetChanged() => Changed();
            public void NotifyItemChanged(int position) => Changed();
            public void NotifyItemInserted(int position) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => Changed();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            internal int position = -1;
            public ViewHolder(View itemView)
            {
                ItemView = itemView ?? throw new Java.Lang.IllegalArgumentException("itemView may not be null");
            }
            protected ViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public View ItemView { get; }
            public int AdapterPosition => position;
            public int LayoutPosition => position;
            public int BindingAdapterPosition => position;
        }

        public abstract class LayoutManager : Java.Lang.Object { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;
        public LinearLayoutManager(Context context) { }
        /// <summary>
        /// reverseLayout is ignored here. Android lays the items out from the end when it is set.
        /// </summary>
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }
        public int Orientation { get; set; } = Vertical;
    }
}
