/*
 * Exposes a small set of native calls to JavaScript running in the app's WebView. The WebView
 * calls these methods on its own background thread. Every method that touches the activity
 * therefore posts its work to the UI thread with RunOnUiThread, and PrepareBiometric also waits
 * for that work. GetStatus reads saved settings and version data and returns them as a JSON string
 * built by hand.
 */
using Android.Webkit;
using System.Threading;

namespace JalvaTro;

/// <summary>
/// JavaScript interface exposed to the embedded WebView.
/// </summary>
public sealed class ElrarenAndroidBridge : Java.Lang.Object
{
    readonly MainActivity _activity;

    public ElrarenAndroidBridge(MainActivity activity)
    {
        _activity = activity;
    }

    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("isAvailable")]
    public bool IsAvailable() => true;

    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("getStatus")]
    public string GetStatus()
    {
        var name = AppSettings.GetPrinterName(_activity);
        var address = AppSettings.GetPrinterAddress(_activity);
        var configured = !string.IsNullOrWhiteSpace(address);
        var kioskWrapper = AppSettings.IsKioskMode(_activity);

        // kioskWrapper and kioskMode both come from IsKioskMode, so they always hold the same
        // value. configured depends only on a saved address, not on the name.
        return "{" +
               "\"available\":true," +
               $"\"kioskWrapper\":{(kioskWrapper ? "true" : "false")}," +
               $"\"kioskMode\":{(AppSettings.IsKioskMode(_activity) ? "true" : "false")}," +
               $"\"configured\":{(configured ? "true" : "false")}," +
               $"\"version\":\"{EscapeJson(AppUpdateChecker.GetLocalVersionName(_activity))}\"," +
               $"\"versionCode\":{AppUpdateChecker.GetLocalVersionCode(_activity)}," +
               $"\"printerName\":\"{EscapeJson(name)}\"," +
               $"\"printerAddress\":\"{EscapeJson(address)}\"" +
               "}";
    }

    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("printHtml")]
    public void PrintHtml(string? html)
    {
        // A null from JavaScript becomes an empty string, so the activity never receives null.
        _activity.RunOnUiThread(() =>
            _activity.PrintHtmlFromBridge(html ?? ""));
    }

    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("printPdfBase64")]
    public void PrintPdfBase64(string? base64)
    {
        _activity.RunOnUiThread(() =>
            _activity.PrintPdfFromBridge(base64 ?? ""));
    }

    /// <summary>Closes the helper activity.</summary>
    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("closeApp")]
    public void CloseApp()
    {
        _activity.RunOnUiThread(() =>
        {
            // Does nothing when the activity is already finishing, so repeated calls have no
            // further effect.
            if (!_activity.IsFinishing)
                _activity.Finish();
        });
    }

    /// <summary>Prepares the activity before a biometric prompt.</summary>
    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("prepareBiometric")]
    public void PrepareBiometric()
    {
        // On the main thread the work runs directly, because waiting here for work queued to this
        // same thread would only block until the timeout.
        if (global::Android.OS.Looper.MainLooper is not null
            && global::Android.OS.Looper.MyLooper() == global::Android.OS.Looper.MainLooper)
        {
            _activity.PrepareForBiometric();
            return;
        }

        using var done = new ManualResetEventSlim(false);
        _activity.RunOnUiThread(() =>
        {
            try
            {
                _activity.PrepareForBiometric();
            }
            finally
            {
                done.Set();
            }
        });
        // Returns once preparation finishes or after 800 ms, whichever comes first, so the
        // JavaScript caller is blocked at most that long.
        done.Wait(TimeSpan.FromMilliseconds(800));
    }

    /// <summary>Restores the activity after a biometric prompt.</summary>
    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("restoreAfterBiometric")]
    public void RestoreAfterBiometric()
    {
        _activity.RunOnUiThread(() => _activity.RestoreAfterBiometric());
    }

    /// <summary>Starts the native barcode scanner.</summary>
    [Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("scanBarcode")]
    public void ScanBarcode()
    {
        _activity.RunOnUiThread(() => _activity.StartBarcodeScan());
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes are not doubled again:
    /// a"b\c becomes a\"b\\c. Carriage returns are dropped and line feeds become spaces.
    /// </summary>
    static string EscapeJson(string value)
    {
        return (value ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "")
            .Replace("\n", " ");
    }
}
