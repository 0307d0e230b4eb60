// A plain stand-in for the Android/Java API, not rebuilt from Android: Android.Widget, the members
// the app calls. Toast.View is null, as for text toasts on Android 11 and later.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; } = string.Empty;
        public string Hint { get; set; }
        public Color? TextColor { get; private set; }
        public void SetTextColor(Color color) => TextColor = color;
    }

    public class EditText : TextView { public EditText(Context context) : base(context) { } }

    public class Button : TextView { public Button(Context context) : base(context) { } }

    public class CheckBox : Button
    {
        public CheckBox(Context context) : base(context) { }
        public bool Checked { get; set; }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        internal int ImageResource;
        public void SetImageResource(int resId) => ImageResource = resId;
    }

    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }

    public class LinearLayout : ViewGroup { public LinearLayout(Context context) : base(context) { } }

    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context) { }
        public DateTime DateTime { get; set; } = DateTime.Today;
    }

    public interface IAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter { }

    public interface ISpinnerAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        /// <summary>Nothing to redraw here: the screen is rendered through the adapter when shown.</summary>
        public void NotifyDataSetChanged() { }
    }

    public class ArrayAdapter<T> : BaseAdapter
    {
        readonly Context context;
        readonly IList<T> objects;

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            this.context = context;
            this.objects = objects;
        }

        public override int Count => objects.Count;
        /// <summary>
        /// Always null; Android's ArrayAdapter returns the object at that position.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) => null;
        public override long GetItemId(int position) => position;
        /// <summary>
        /// The layout id and convertView are ignored, and each call builds a new TextView; Android
        /// inflates the given layout and reuses convertView when one is passed.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Text = $"{objects[position]}" };
    }

    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context) { }
        public IListAdapter Adapter { get; set; }
    }

    public class Spinner : ViewGroup
    {
        public Spinner(Context context) : base(context) { }
        public ISpinnerAdapter Adapter { get; set; }
        public int SelectedItemPosition { get; private set; }
        /// <summary>
        /// Only stores the position; on Android a change of selection also calls the spinner's
        /// item-selected listener.
        /// </summary>
        public void SetSelection(int position) => SelectedItemPosition = position;
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) => this.text = text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        /// <summary>Null for text toasts, as on Android 11 and later.</summary>
        public View View => null;

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }

        public void Show() => AndroidSystem.ShowToast(text);
    }
}
