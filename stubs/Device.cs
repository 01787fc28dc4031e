// Stand-in for the Android device itself: its main looper thread, the app's data folder, the
// installed manifest, the user's permission answers, the paired Bluetooth devices, the camera's
// picture and the activity stack. The other stand-in files reach the device through this class.
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace JalvaTro.StandIn;

public static class Device
{
    static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

    /// <summary>Where the device shows what happens, one line each.</summary>
    public static void Show(string line) => Console.WriteLine(line);
    public static string DataDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "jalvatro");
    public static readonly List<(string Name, string Address)> Paired = new();
    static readonly HashSet<string> Denied = new();
    static readonly HashSet<string> Granted = new();
    public static volatile string? CameraFile;
    /// <summary>How many connection attempts the paired devices refuse before answering (none on the host).</summary>
    public static int RefuseConnects;
    public static readonly List<Activity> Stack = new();
    public static readonly ManualResetEventSlim Stopped = new(false);

    public static string ResourcePath(string relative) => Path.Combine(AppContext.BaseDirectory, relative);

    static XElement? _manifest;
    public static XElement Manifest => _manifest ??= XElement.Load(ResourcePath("AndroidManifest.xml"));
    public static string PackageName => (string)Manifest.Attribute("package")!;
    public static string? AndroidAttribute(XElement element, string name) => (string?)element.Attribute(AndroidNs + name);

    public static bool Declares(string permission) =>
        Manifest.Elements("uses-permission").Any(e => AndroidAttribute(e, "name") == permission);

    public static string DataPath(params string[] parts)
    {
        var path = Path.Combine(new[] { DataDir }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public static Permission Check(string permission)
    {
        lock (Granted)
            return Declares(permission) && Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    /// <summary>The user's answer to a permission prompt: Allow unless told to deny.</summary>
    public static Permission Answer(string permission)
    {
        lock (Granted)
        {
            if (Declares(permission) && !Denied.Contains(permission))
                Granted.Add(permission);
            return Check(permission);
        }
    }

    public static void SetAllowed(string permission, bool allowed)
    {
        lock (Granted)
        {
            if (allowed) { Denied.Remove(permission); Granted.Add(permission); }
            else { Denied.Add(permission); Granted.Remove(permission); }
        }
    }

    public static Activity? Front => Stack.LastOrDefault();

    /// <summary>Creates the activity and runs OnCreate then OnResume on the main thread.</summary>
    public static void Launch(Type type, Activity? caller = null, int requestCode = -1)
    {
        Looper.MainLooper!.Post(() =>
        {
            var activity = (Activity)Activator.CreateInstance(type)!;
            activity.Caller = caller;
            activity.RequestCode = requestCode;
            caller?.Pause();
            Stack.Add(activity);
            activity.Create();
            activity.ResumeActivity();
        });
    }

    public static void Finish(Activity activity)
    {
        Looper.MainLooper!.Post(() =>
        {
            if (!Stack.Remove(activity)) return;
            activity.Pause();
            activity.Destroy();
            Show($"finish {activity.GetType().Name} {activity.ResultCode}");
            if (activity.Caller is { } caller && Stack.Contains(caller))
            {
                caller.DeliverResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                caller.ResumeActivity();
            }
            if (Stack.Count == 0) Stop();
        });
    }

    public static void Stop()
    {
        Looper.MainLooper!.Quit();
        Stopped.Set();
    }

    /// <summary>The class the manifest's build marks as the launcher.</summary>
    public static Type LauncherActivity => typeof(Device).Assembly.GetTypes()
        .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
}
