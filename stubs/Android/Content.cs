// A plain stand-in for the Android/Java API, not rebuilt from Android: Android.Content, .OS,
// .Graphics, .Runtime and Android.Resource, the members the app calls.
using System;
using System.Collections.Generic;
using Android.App;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public virtual Context ApplicationContext => AndroidSystem.Application;
        public Res.Resources Resources => Res.Resources.Instance;
        public virtual void StartActivity(Intent intent) => AndroidSystem.Post(() => AndroidSystem.Launch(null, intent, -1));
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action) => Action = action;
        /// <summary>
        /// The context is ignored and Action stays null; on Android the context gives the package
        /// name of the component to start.
        /// </summary>
        public Intent(Context packageContext, Type type) => ComponentType = type;

        public string Action { get; set; }
        public Type ComponentType { get; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();
        public string GetString(int id) => Android.App.Res.GetString(id);
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) => Argb = argb;
        public Color(int r, int g, int b) : this(unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b) { }

        internal int Argb { get; }
        public override string ToString() => $"#{Argb:X8}";

        public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);
        public static Color LightGreen => new Color(unchecked((int)0xFF90EE90));
        public static Color LightPink => new Color(unchecked((int)0xFFFFB6C1));
        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
        public static Color Yellow => new Color(unchecked((int)0xFFFFFF00));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Green => new Color(unchecked((int)0xFF00FF00));
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(-1);
        public static Color Transparent => new Color(0);
    }
}

namespace Android
{
    /// <summary>The platform's own resources, with Android's ids.</summary>
    public partial class Resource
    {
        public partial class String
        {
            public const int Cancel = 17039360;
            public const int Ok = 17039370;
        }

        public partial class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing here; on Xamarin.Android Dispose releases the object's JNI reference.
        /// </summary>
        public void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;
        UUID(Guid value) => this.value = value;
        /// <summary>
        /// Guid.Parse throws FormatException on bad input and accepts forms such as braces; Java's
        /// UUID.fromString throws IllegalArgumentException and takes only the hyphenated form.
        /// </summary>
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));
        public override string ToString() => value.ToString();
    }
}
