// Stand-in for AndroidX AppCompat, Core, Lifecycle and WebKit: AppCompatActivity, runtime
// permissions (granted only when the manifest declares them and the user allows), the main-thread
// executor, the FileProvider of the manifest and its paths resource, and WebView features.
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using JalvaTro.StandIn;

namespace AndroidX.Lifecycle
{
    public interface ILifecycleOwner { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity, Lifecycle.ILifecycleOwner { }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>Asks the user, then answers the activity on the main thread.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var results = permissions.Select(Device.Answer).ToArray();
            Device.Show($"permissions asked {string.Join(", ", permissions)} -> {string.Join(", ", results)}");
            Looper.MainLooper!.Post(() => activity.RequestPermissionsResult(requestCode, permissions, results));
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Device.Check(permission);
        public static Java.Util.Concurrent.IExecutor GetMainExecutor(Context context) => new MainExecutor();

        sealed class MainExecutor : Java.Lang.Object, Java.Util.Concurrent.IExecutor
        {
            public void Execute(Java.Lang.IRunnable command) => Looper.MainLooper!.Post(command.Run);
        }
    }

    public static class FileProvider
    {
        /// <summary>A content URI for a file under a path that the provider's paths resource names.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var provider = Device.Manifest.Descendants("provider")
                .FirstOrDefault(p => Device.AndroidAttribute(p, "authorities") == authority)
                ?? throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var resource = Device.AndroidAttribute(provider.Element("meta-data")!, "resource")!.Replace("@xml/", "");
            foreach (var path in XElement.Load(Device.ResourcePath($"Resources/xml/{resource}.xml")).Elements())
            {
                if (path.Name.LocalName != "cache-path") continue;
                var root = Path.GetFullPath(Path.Combine(context.CacheDir!.AbsolutePath, (string?)path.Attribute("path") ?? "."));
                var relative = Path.GetRelativePath(root, file.AbsolutePath);
                if (!relative.StartsWith("..") && !Path.IsPathRooted(relative))
                    return Android.Net.Uri.Parse($"content://{authority}/{(string?)path.Attribute("name")}/{relative}");
            }
            throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace AndroidX.WebKit
{
    public static class WebViewFeature
    {
        /// <summary>The stand-in WebView has no optional features.</summary>
        public static bool IsFeatureSupported(string feature) => false;
    }

    public static class WebSettingsCompat
    {
        public static void SetWebAuthenticationSupport(Android.Webkit.WebSettings settings, int support) { }
    }
}
