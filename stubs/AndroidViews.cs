// Stand-in for Android.Views, Android.Widget and Android.Util: the view tree, the window and its
// flags, and the widgets that the app creates or inflates from Resources/layout (their ids come
// from the resource designer constants). Nothing is drawn; window flags and toasts are shown.
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using JalvaTro.StandIn;

namespace Android.Util
{
    public interface IAttributeSet { }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Gone = 8 }

    public enum LayerType { Software = 1, Hardware = 2 }

    [Flags]
    public enum GravityFlags { Top = 0x30, Left = 0x3 }

    public enum MeasureSpecMode { Exactly = 0x40000000 }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0, Fullscreen = 0x4, HideNavigation = 0x2, LayoutStable = 0x100,
        LayoutHideNavigation = 0x200, LayoutFullscreen = 0x400, Immersive = 0x800, ImmersiveSticky = 0x1000
    }

    [Flags]
    public enum StatusBarVisibility { Visible = 0 }

    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400, KeepScreenOn = 0x80 }

    public class View : Java.Lang.Object
    {
        public View(Context? context) { }
        internal int Id;
        public Java.Lang.Object? WindowToken { get; internal set; }
        public ViewStates Visibility { get; set; }
        public ViewGroup? Parent { get; internal set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public float Alpha { get; set; } = 1;
        public event EventHandler? Click;

        /// <summary>Only the window's decor view has system UI flags; setting them shows them.</summary>
        public StatusBarVisibility SystemUiVisibility
        {
            get => _systemUi;
            set { _systemUi = value; Device.Show("window systemui " + (SystemUiFlags)value); }
        }
        StatusBarVisibility _systemUi;

        /// <summary>
        /// Padding, measuring, layout and drawing do nothing here, unlike Android, where they size,
        /// place and draw the view.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetLayerType(LayerType layerType, Paint? paint) { }
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
        public void Layout(int l, int t, int r, int b) { }
        public virtual void Draw(Canvas canvas) { }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Looper.MainLooper!.Post(action, delayMillis);
            return true;
        }

        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        public virtual T? FindViewById<T>(int id) where T : View => Id == id ? this as T : null;

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => size | (int)mode;
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new();
        public ViewGroup(Context? context) : base(context) { }

        /// <summary>
        /// A child that already has a parent is added again and moved to this group, whereas
        /// Android throws IllegalStateException until the child is removed from its old parent.
        /// </summary>
        public void AddView(View child)
        {
            Children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View child)
        {
            if (Children.Remove(child)) child.Parent = null;
        }

        internal void RemoveAllViews()
        {
            foreach (var child in Children.ToList()) RemoveView(child);
        }

        public override T? FindViewById<T>(int id) where T : class =>
            base.FindViewById<T>(id) ?? Children.Select(c => c.FindViewById<T>(id)).FirstOrDefault(v => v is not null);

        public class LayoutParams : Java.Lang.Object
        {
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public sealed class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            DecorView = new Widget.FrameLayout(context);
            DecorView.AddView(new Widget.FrameLayout(context) { Id = Resource.Id.Content });
        }

        public Widget.FrameLayout? DecorView { get; }
        public void AddFlags(WindowManagerFlags flags) => Device.Show("window add " + flags);
        public void ClearFlags(WindowManagerFlags flags) => Device.Show("window clear " + flags);
    }

    /// <summary>Creates a layout's views by tag from Resources/layout/NAME.xml, with their ids.</summary>
    internal static class LayoutInflater
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        static string NameOf(Type constants, int value) =>
            constants.GetFields().First(f => (int)f.GetValue(null)! == value).Name;

        /// <summary>The view id that the resource designer gives the name.</summary>
        public static int IdNamed(string name) =>
            (int)typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Id).GetField(name)!.GetValue(null)!;

        public static View Inflate(Context context, int layoutResId)
        {
            var name = NameOf(typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Layout), layoutResId);
            return Create(context, XElement.Load(Device.ResourcePath($"Resources/layout/{name}.xml")));
        }

        static View Create(Context context, XElement element)
        {
            // An unknown tag throws InvalidOperationException here, while Android throws
            // InflateException.
            View view = element.Name.LocalName switch
            {
                "FrameLayout" => new Widget.FrameLayout(context),
                "WebView" => new Webkit.WebView(context),
                "ProgressBar" => new Widget.ProgressBar(context),
                "Button" => new Widget.Button(context) { Text = (string?)element.Attribute(AndroidNs + "text") },
                "androidx.camera.view.PreviewView" => new AndroidX.Camera.View.PreviewView(context),
                var tag => throw new InvalidOperationException("Binary XML file: error inflating class " + tag),
            };
            var id = (string?)element.Attribute(AndroidNs + "id");
            if (id?.StartsWith("@+id/") == true)
                view.Id = IdNamed(id[5..]);
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Create(context, child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context? context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public enum Orientation { Vertical = 1 }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context? context) : base(context) { }
        public Orientation Orientation { get; set; }
    }

    public class TextView : View
    {
        public TextView(Context? context) : base(context) { }
        public string? Text { get; set; }
        public float TextSize { get; set; }
    }

    public class Button : TextView
    {
        public Button(Context? context) : base(context) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context? context) : base(context) { }
        public ProgressBar(Context? context, Util.IAttributeSet? attrs, int defStyleAttr) : base(context) { }
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
        public bool Indeterminate { get; set; }
    }

    public enum ToastLength { Long = 1 }

    public sealed class Toast : Java.Lang.Object
    {
        readonly string _text;
        Toast(string text) { _text = text; }
        public static Toast? MakeText(Context? context, string text, ToastLength duration) => new(text);
        public void Show() => Device.Show("toast " + _text);
    }
}
