// Stand-in for Android.App, Android.Content, Android.Content.PM, Android.Manifest,
// Android.Provider and Android.Resource: activities and their lifecycle, intents, the package
// manager (read from AndroidManifest.xml), shared preferences kept in the data folder, and dialogs.
using System.Text.Json;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using JalvaTro.StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public string? PackageName => Device.PackageName;
        public PM.PackageManager? PackageManager { get; } = new();
        public Java.IO.File? CacheDir => new(Device.DataPath("cache", "."));
        /// <summary>
        /// Always null in this stub, while Android returns null here only when shared storage is
        /// unavailable.
        /// </summary>
        public Java.IO.File? ExternalCacheDir => null;
        public ISharedPreferences? GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);
    }

    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        readonly Dictionary<string, string?> _extras = new();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri? uri) { Action = action; Data = uri; }
        public Intent(Context context, System.Type type) { Component = type; }

        public string? Action { get; }
        public Net.Uri? Data { get; private set; }
        public string? Type { get; private set; }
        public System.Type? Component { get; }

        /// <summary>
        /// The flags are dropped and the intent is returned unchanged, unlike Android, which stores
        /// them on the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;
        public Intent SetDataAndType(Net.Uri? data, string? type) { Data = data; Type = type; return this; }
        public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }
        public string? GetStringExtra(string name) => _extras.GetValueOrDefault(name);
    }

    public interface ISharedPreferences
    {
        string? GetString(string key, string? defValue);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor? PutString(string key, string? value);
        void Apply();
    }

    /// <summary>Preferences kept as JSON in the data folder, so they last across starts.</summary>
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> Open = new();
        readonly string _path;
        readonly Dictionary<string, string?> _values;

        SharedPreferences(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(path))!
                : new();
        }

        public static SharedPreferences Get(string name)
        {
            lock (Open)
            {
                var path = Device.DataPath("shared_prefs", name + ".json");
                if (!Open.TryGetValue(path, out var prefs))
                    Open[path] = prefs = new SharedPreferences(path);
                return prefs;
            }
        }

        public string? GetString(string key, string? defValue)
        {
            lock (_values) return _values.TryGetValue(key, out var value) ? value : defValue;
        }

        public ISharedPreferencesEditor? Edit() => new Editor(this);

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences _prefs;
            readonly Dictionary<string, string?> _changes = new();
            public Editor(SharedPreferences prefs) { _prefs = prefs; }
            public ISharedPreferencesEditor? PutString(string key, string? value) { _changes[key] = value; return this; }

            public void Apply()
            {
                lock (_prefs._values)
                {
                    foreach (var (key, value) in _changes) _prefs._values[key] = value;
                    // The whole map is written to the JSON file before Apply returns, whereas
                    // Android's Apply updates memory at once and writes to disk in the background.
                    File.WriteAllText(_prefs._path, JsonSerializer.Serialize(_prefs._values));
                }
            }
        }
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface? dialog); }

    public interface IDialogInterfaceOnDismissListener { void OnDismiss(IDialogInterface? dialog); }

    public sealed class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum PackageInfoFlags { None = 0 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, KeyboardHidden = 0x20, ScreenLayout = 0x100, UiMode = 0x200,
        ScreenSize = 0x400, SmallestScreenSize = 0x800
    }

    public enum ScreenOrientation { Portrait = 1 }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public string? VersionName { get; init; }
        public int VersionCode { get; init; }
        public long LongVersionCode => VersionCode;
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed app's package, name and version, from its manifest.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == Device.PackageName
                ? new PackageInfo
                {
                    VersionName = Device.AndroidAttribute(Device.Manifest, "versionName"),
                    VersionCode = int.Parse(Device.AndroidAttribute(Device.Manifest, "versionCode") ?? "0"),
                }
                : throw new NameNotFoundException(packageName);

        /// <summary>
        /// True whenever the manifest declares the permission, while Android also requires the user
        /// to have allowed this app to install unknown apps.
        /// </summary>
        public bool CanRequestPackageInstalls() => Device.Declares("android.permission.REQUEST_INSTALL_PACKAGES");

        public sealed class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public bool MainLauncher { get; set; }
        public string? Theme { get; set; }
        public bool HardwareAccelerated { get; set; }
        public bool Exported { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : Context
    {
        internal Activity? Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent? ResultData;

        public Activity() { Window = new Window(this); }
        public Window? Window { get; }
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Permission[] grantResults) { }

        /// <summary>Inflates the layout file into the window's content view.</summary>
        public void SetContentView(int layoutResId)
        {
            var content = Window!.DecorView!.FindViewById<ViewGroup>(Resource.Id.Content)!;
            content.RemoveAllViews();
            content.AddView(LayoutInflater.Inflate(this, layoutResId));
        }

        public T? FindViewById<T>(int id) where T : View => Window!.DecorView!.FindViewById<T>(id);

        public void RunOnUiThread(Action action)
        {
            if (Looper.MyLooper() == Looper.MainLooper) action();
            else Looper.MainLooper!.Post(action);
        }

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent? data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Device.Finish(this);
        }

        /// <summary>Another app's screen: the host shows the intent.</summary>
        public void StartActivity(Intent intent) => Device.Show($"start {intent.Action} {intent.Data} {intent.Type}".TrimEnd());

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Show("start-for-result " + intent.Component!.Name);
            Device.Launch(intent.Component, this, requestCode);
        }

        public bool MoveTaskToBack(bool nonRoot)
        {
            Device.Show("background");
            Pause();
            return true;
        }

        internal void Create() => OnCreate(null);

        internal void ResumeActivity()
        {
            Window!.DecorView!.WindowToken ??= new Java.Lang.Object();
            OnResume();
        }

        internal void Pause() => OnPause();
        internal void Destroy() => OnDestroy();
        internal void DeliverResult(int requestCode, Result resultCode, Intent? data) => OnActivityResult(requestCode, resultCode, data);
        internal void RequestPermissionsResult(int requestCode, string[] permissions, Permission[] results) =>
            OnRequestPermissionsResult(requestCode, permissions, results);
        internal void WindowFocusChanged(bool hasFocus) => OnWindowFocusChanged(hasFocus);
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        /// <summary>The dialogs on screen, the last in front.</summary>
        internal static readonly List<Dialog> Shown = new();
        internal bool Cancelable = true;
        internal IDialogInterfaceOnCancelListener? CancelListener;
        internal IDialogInterfaceOnDismissListener? DismissListener;

        internal virtual string Describe() => "";

        public void Show()
        {
            lock (Shown)
            {
                if (Shown.Contains(this)) return;
                Shown.Add(this);
            }
            Device.Show("dialog " + Describe());
        }

        public void Dismiss()
        {
            lock (Shown)
                if (!Shown.Remove(this)) return;
            Device.Show("dialog closed");
            DismissListener?.OnDismiss(this);
        }

        public void Cancel()
        {
            CancelListener?.OnCancel(this);
            Dismiss();
        }

        /// <summary>
        /// Ignored here, unlike Android, which records whether a touch outside the dialog cancels
        /// it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
    }

    public sealed class AlertDialog : Dialog
    {
        string? _title;
        string? _message;
        View? _view;
        readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> _buttons = new();

        internal override string Describe()
        {
            var text = _message ?? string.Join(" ", ViewTexts(_view));
            var buttons = _buttons.Count == 0 ? "" : " [" + string.Join(", ", _buttons.Select(b => b.Text)) + "]";
            return $"{_title}: {string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))}{buttons}";
        }

        static IEnumerable<string> ViewTexts(View? view) => view switch
        {
            Widget.TextView text => new[] { text.Text ?? "" },
            ViewGroup group => group.Children.SelectMany(ViewTexts),
            _ => Array.Empty<string>(),
        };

        /// <summary>The user taps a button: its handler runs, then the dialog closes.</summary>
        internal bool Click(string text)
        {
            var button = _buttons.FirstOrDefault(b => b.Text == text);
            if (button.Handler is null) return false;
            button.Handler(this, new DialogClickEventArgs(button.Which));
            Dismiss();
            return true;
        }

        public sealed class Builder
        {
            readonly AlertDialog _dialog = new();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { _dialog._title = title; return this; }
            public Builder SetMessage(string message) { _dialog._message = message; return this; }
            public Builder SetView(View view) { _dialog._view = view; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // Calling this twice keeps both buttons in this stub, while Android keeps one
                // positive button and replaces it.
                _dialog._buttons.Insert(0, (text, -1, handler));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog._buttons.Add((text, -2, handler));
                return this;
            }

            public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { _dialog.CancelListener = listener; return this; }
            public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { _dialog.DismissListener = listener; return this; }
            /// <summary>
            /// Every call returns the same dialog instance, unlike Android, where each Create
            /// builds a new dialog.
            /// </summary>
            public AlertDialog Create() => _dialog;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string Camera = "android.permission.CAMERA";
        }
    }

    public static class Resource
    {
        public static class Id { public const int Content = 16908290; }
        public static class Attribute { public const int ProgressBarStyleHorizontal = 16842872; }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";
    }
}
