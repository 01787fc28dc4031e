// The host example: plays the device, its user and the page. It launches the app's launcher
// activity, then reads commands from standard input, one a line (README lists them).
using System.Reflection;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using JalvaTro.StandIn;

for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": Device.DataDir = Path.GetFullPath(args[i + 1]); break;
        case "--paired":
            var split = args[i + 1].LastIndexOf('=');
            Device.Paired.Add((args[i + 1][..split], args[i + 1][(split + 1)..].ToUpperInvariant()));
            break;
        case "--deny": Device.SetAllowed(args[i + 1], false); break;
        default: Console.Error.WriteLine("usage: [--data DIR] [--paired NAME=ADDRESS]... [--deny PERMISSION]..."); return 2;
    }
}

var main = Looper.MainLooper!;
main.Start();
Device.Launch(Device.LauncherActivity);
new Thread(() =>
{
    while (Console.ReadLine() is { } line && !Device.Stopped.IsSet)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        var rest = words.Length > 1 ? words[1] : "";
        try
        {
            if (!Run(words[0], rest)) break;
        }
        catch (Exception ex)
        {
            Device.Show($"error {words[0]}: {ex.GetBaseException().Message}");
        }
    }
    Device.Stop();
}) { IsBackground = true, Name = "host" }.Start();
Device.Stopped.Wait();
return 0;

bool Run(string command, string rest)
{
    switch (command)
    {
        case "page": Page(rest); break;
        case "tap": main.Invoke(() => PageView().Tap(rest)); break;
        case "webcam": main.Invoke(() => PageView().AskPermission(PermissionRequest.ResourceVideoCapture)); break;
        case "camera":
            Android.Media.Image.Load(rest);
            Device.CameraFile = Path.GetFullPath(rest);
            break;
        case "click":
            var id = LayoutInflater.IdNamed(rest);
            main.Invoke(() => Device.Front!.FindViewById<View>(id)!.PerformClick());
            break;
        case "button":
            main.Invoke(() =>
            {
                if (Dialog.Shown.LastOrDefault() is not AlertDialog dialog || !dialog.Click(rest))
                    Device.Show("no button " + rest);
            });
            break;
        case "back":
            main.Invoke(() =>
            {
                if (Dialog.Shown.LastOrDefault() is { } dialog)
                {
                    if (dialog.Cancelable) dialog.Cancel();
                }
                else Device.Front?.OnBackPressed();
            });
            break;
        case "pause": main.Invoke(() => Device.Front?.Pause()); break;
        case "resume": main.Invoke(() => Device.Front?.ResumeActivity()); break;
        case "focus": main.Invoke(() => Device.Front?.WindowFocusChanged(true)); break;
        case "deny": Device.SetAllowed(rest, false); break;
        case "allow": Device.SetAllowed(rest, true); break;
        case "wait": Thread.Sleep(int.Parse(rest)); break;
        case "quit": return false;
        default: Device.Show("unknown command " + command); break;
    }
    return true;
}

// The page's script calls the bridge method exported as NAME, from the WebView's script thread.
void Page(string rest)
{
    var parts = rest.Split(' ', 2);
    var name = parts[0];
    object? arg = null;
    if (parts.Length > 1)
        arg = name.EndsWith("Base64") ? Convert.ToBase64String(File.ReadAllBytes(parts[1])) : File.ReadAllText(parts[1]);
    WebView? view = null;
    main.Invoke(() => view = PageView());
    foreach (var bridge in view!.Interfaces.Values)
    {
        var method = bridge.GetType().GetMethods()
            .FirstOrDefault(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == name);
        if (method is null) continue;
        var result = method.Invoke(bridge, method.GetParameters().Length == 0 ? null : new[] { arg });
        Device.Show("returned " + (result switch { null => "undefined", bool b => b ? "true" : "false", _ => result }));
        return;
    }
    Device.Show("returned undefined (no bridge method " + name + ")");
}

// The WebView of the app's first screen, where the page runs.
WebView PageView()
{
    static WebView? Find(View view) => view as WebView
        ?? (view as ViewGroup)?.Children.Select(Find).FirstOrDefault(v => v is not null);
    return Find(Device.Stack[0].Window!.DecorView!)!;
}
