// A plain stand-in for the Android/Java API, not rebuilt from Android: Android.Views, the members
// the app calls. LayoutInflater and MenuInflater read the app's Resources/layout and /menu XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { NoGravity = 0, Top = 48, Bottom = 80, Left = 3, Right = 5, CenterVertical = 16, CenterHorizontal = 1, Center = 17 }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        public View(Context context) => Context = context;

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public ViewStates Visibility { get; set; }
        public ViewGroup Parent { get; internal set; }
        public Color? BackgroundColor { get; private set; }
        internal string Kind;

        public event EventHandler Click;

        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        /// <summary>
        /// Empty body: no background is set and BackgroundColor keeps its last value; on Android
        /// this replaces the background with the drawable resource.
        /// </summary>
        public void SetBackgroundResource(int resid) { }

        public T FindViewById<T>(int id) where T : View => Find(id) as T;

        internal virtual View Find(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => children[index];

        public void AddView(View child)
        {
            // No check for a child that already has a parent; Android throws IllegalStateException
            // in that case.
            child.Parent = this;
            children.Add(child);
        }

        /// <summary>
        /// Removed children keep their Parent here; on Android each removed child's parent is
        /// cleared.
        /// </summary>
        public void RemoveAllViews() => children.Clear();

        internal override View Find(int id) => base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
    }

    public class Window : Java.Lang.Object
    {
        readonly Activity activity;
        internal Window(Activity activity) => this.activity = activity;
        public T FindViewById<T>(int id) where T : View => activity.FindViewById<T>(id);
    }

    /// <summary>
    /// Builds views from Resources/layout: the element's name picks the Android.Widget class
    /// (ViewGroup or View when there is none); android:id, android:text, android:hint,
    /// android:visibility, android:checked and android:src are read.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        readonly Context context;

        LayoutInflater(Context context) => this.context = context;

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            View view = Build(Res.Xml("layout", resource));
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }

        View Build(XElement element)
        {
            string kind = element.Name.LocalName.Split('.').Last();
            // An element that names no Android.Widget class becomes a ViewGroup or View here;
            // Android's LayoutInflater throws InflateException for a class it cannot find.
            Type type = Type.GetType($"Android.Widget.{kind}") ?? (element.HasElements ? typeof(ViewGroup) : typeof(View));
            var view = (View)Activator.CreateInstance(type, context);
            view.Kind = kind;

            string id = (string)element.Attribute(A + "id");
            if (id != null) view.Id = Res.Id("Id", id.Substring(id.IndexOf('/') + 1));
            view.Visibility = (string)element.Attribute(A + "visibility") switch { "invisible" => ViewStates.Invisible, "gone" => ViewStates.Gone, _ => ViewStates.Visible };
            if (view is TextView text)
            {
                text.Text = Res.Text((string)element.Attribute(A + "text")) ?? string.Empty;
                text.Hint = Res.Text((string)element.Attribute(A + "hint"));
            }
            if (view is CheckBox check) check.Checked = (string)element.Attribute(A + "checked") == "true";
            string src = (string)element.Attribute(A + "src");
            if (view is ImageView image && src != null) image.SetImageResource(Res.Id("Drawable", src.Substring(src.IndexOf('/') + 1)));

            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; internal set; }
        public string Title { get; internal set; }
    }

    public class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    /// <summary>Reads Resources/menu: each item's android:id and android:title.</summary>
    public class MenuInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        internal MenuInflater(Context context) { }

        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Res.Xml("menu", menuRes).Elements("item"))
            {
                string id = (string)item.Attribute(A + "id");
                ((Menu)menu).Items.Add(new MenuItem { ItemId = Res.Id("Id", id.Substring(id.IndexOf('/') + 1)), Title = Res.Text((string)item.Attribute(A + "title")) });
            }
        }
    }
}
