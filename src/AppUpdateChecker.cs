/*
 * Fetches a remote version JSON in the background and, when its version code is higher than the
 * installed build's, shows an update dialog on the UI thread. Accepting the dialog streams the
 * package into a cache file behind a progress dialog and then hands the file to the system
 * installer. Call order is CheckAsync, FetchRemoteVersionAsync, ParseVersion,
 * ShowPromptWhenReadyAsync, PromptUpdate, BeginDownloadAndInstall, InstallApk. Four static fields
 * coordinate calls: one check at a time, a 20-second throttle, one open prompt and one running
 * download. Failures during the check are swallowed silently, while download and installer
 * failures are shown as toasts.
 */
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Core.Content;

namespace JalvaTro;

/// <summary>
/// Checks update JSON and shows a prompt when a newer build exists.
/// </summary>
internal static class AppUpdateChecker
{
    /// <summary>
    /// Set while the update dialog is showing, so repeated checks do not stack dialogs. Each dialog
    /// exit path resets it.
    /// </summary>
    private static bool _promptOpen;
    private static bool _downloading;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, acting as a lock that lets just one
    /// check run.
    /// </summary>
    private static int _checkRunning;
    /// <summary>
    /// Wall-clock milliseconds when the last check finished; 0 means no check has finished yet,
    /// which disables the throttle.
    /// </summary>
    private static long _lastCheckUtc;

    public static void CheckAsync(Activity activity, bool preferImmediate = false)
    {
        if (activity is null || activity.IsFinishing) return;

        var now = Java.Lang.JavaSystem.CurrentTimeMillis();
        // Atomically claims the running flag; a caller arriving while a check runs returns at
        // once, even with preferImmediate.
        if (Interlocked.CompareExchange(ref _checkRunning, 1, 0) != 0)
            return;
        // Throttles non-immediate checks to one per 20 seconds. The flag must be released here,
        // because no finally block covers this early return.
        if (!preferImmediate && now - _lastCheckUtc < 20_000 && _lastCheckUtc > 0)
        {
            Interlocked.Exchange(ref _checkRunning, 0);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                VersionInfo? info = null;
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    // Each attempt waits before fetching. Immediate checks wait 800, 1500, 3000
                    // and 4500 ms before their four fetches; normal checks wait 1800, 1500, 3000
                    // and 4500 ms.
                    var delay = preferImmediate && attempt == 0
                        ? 800
                        : attempt == 0 ? 1800 : 1500 * attempt;
                    await Task.Delay(delay).ConfigureAwait(false);
                    if (activity.IsFinishing) return;

                    info = await FetchRemoteVersionAsync().ConfigureAwait(false);
                    if (info is not null)
                        break;
                }

                // The time is recorded even when every attempt failed, so a failed check still
                // throttles the next 20 seconds.
                _lastCheckUtc = Java.Lang.JavaSystem.CurrentTimeMillis();

                if (info is null || info.VersionCode <= 0)
                    return;

                var localCode = GetLocalVersionCode(activity);
                // Only a strictly higher remote code prompts; an equal code means the current
                // build is installed.
                if (info.VersionCode <= localCode)
                    return;

                await ShowPromptWhenReadyAsync(activity, info).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                // Released in finally so an exception or early return cannot leave every later
                // check blocked.
                Interlocked.Exchange(ref _checkRunning, 0);
            }
        });
    }

    private static async Task<VersionInfo?> FetchRemoteVersionAsync()
    {
        try
        {
            // A fresh client is used per fetch. No-cache headers plus a tick-based query parameter
            // keep proxies and caches from serving an old version file.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            http.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
            // Appends with '&' or '?' depending on whether the configured address already has a
            // query.
            var url = AppSettings.VersionCheckUrl
                      + (AppSettings.VersionCheckUrl.Contains('?') ? "&" : "?")
                      + "t=" + DateTime.UtcNow.Ticks;
            var json = await http.GetStringAsync(url).ConfigureAwait(false);
            return ParseVersion(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Retries the prompt up to 8 times, 500 ms apart, until the activity window is attached. The
    /// task completes true once PromptUpdate returns, and false if the activity is finishing or the
    /// retries run out after errors.
    /// </summary>
    private static Task ShowPromptWhenReadyAsync(Activity activity, VersionInfo info)
    {
        var tcs = new TaskCompletionSource<bool>();
        // A detached decor view would hold posted retries until attach; the main looper always runs them.
        var retry = new Handler(Looper.MainLooper!);

        void TryShow(int remaining)
        {
            activity.RunOnUiThread(() =>
            {
                try
                {
                    if (activity.IsFinishing)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    // A missing window token means a dialog cannot be attached yet. When no
                    // retries remain, the code attempts to show it anyway, and any failure lands
                    // in the catch block.
                    if (activity.Window?.DecorView?.WindowToken is null && remaining > 0)
                    {
                        retry.PostDelayed(new Java.Lang.Runnable(() => TryShow(remaining - 1)), 500);
                        return;
                    }

                    PromptUpdate(activity, info);
                    tcs.TrySetResult(true);
                }
                catch
                {
                    // PromptUpdate may have set the flag before failing, so it is cleared here;
                    // otherwise the retry would return without showing anything.
                    _promptOpen = false;
                    if (remaining > 0)
                        retry.PostDelayed(new Java.Lang.Runnable(() => TryShow(remaining - 1)), 500);
                    else
                        tcs.TrySetResult(false);
                }
            });
        }

        TryShow(8);
        return tcs.Task;
    }

    public static string GetLocalVersionName(Context context)
    {
        try
        {
            var info = context.PackageManager?.GetPackageInfo(context.PackageName!, 0);
            // Falls back to "1.0" for display when the name is blank or the lookup fails.
            return string.IsNullOrWhiteSpace(info?.VersionName) ? "1.0" : info!.VersionName!;
        }
        catch
        {
            return "1.0";
        }
    }

    public static int GetLocalVersionCode(Context context)
    {
        try
        {
            var info = context.PackageManager?.GetPackageInfo(context.PackageName!, 0);
            if (info is null) return 0;
            // From API 28 the long version code is read and cast to int; earlier versions only
            // have the int field.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                return (int)info.LongVersionCode;
            return info.VersionCode;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The input is trimmed of whitespace and a byte-order mark, then parsed as JSON. If parsing
    /// throws, for example on malformed text or a non-integer versionCode, a plain text scan runs
    /// instead. Both paths return null when versionCode is missing or not positive, and use the
    /// default download address when apkUrl is blank.
    /// </summary>
    private static VersionInfo? ParseVersion(string? json)
    {
        try
        {
            json = (json ?? "").Trim().Trim('\uFEFF');
            if (json.Length == 0)
                return null;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                var code = root.TryGetProperty("versionCode", out var codeEl) ? codeEl.GetInt32() : 0;
                if (code <= 0)
                    return null;
                var name = root.TryGetProperty("versionName", out var nameEl)
                    ? (nameEl.GetString() ?? code.ToString())
                    : code.ToString();
                var url = root.TryGetProperty("apkUrl", out var urlEl) ? urlEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(url))
                    url = AppSettings.ApkDownloadUrl;
                var notes = root.TryGetProperty("notes", out var notesEl) ? (notesEl.GetString() ?? "") : "";
                // Only a JSON true value forces the update; a string "true" does not.
                var force = root.TryGetProperty("force", out var forceEl) && forceEl.ValueKind == System.Text.Json.JsonValueKind.True;
                return new VersionInfo(code, name, url!, notes, force);
            }
            catch
            {
            }

            var versionCode = ReadInt(json, "versionCode");
            if (versionCode <= 0) return null;
            var versionName = ReadString(json, "versionName") ?? versionCode.ToString();
            var apkUrl = ReadString(json, "apkUrl");
            if (string.IsNullOrWhiteSpace(apkUrl))
                apkUrl = AppSettings.ApkDownloadUrl;
            var fallbackNotes = ReadString(json, "notes") ?? "";
            // The text scan recognises the force flag only in these two spellings.
            var forceFlag = json.Contains("\"force\":true", StringComparison.OrdinalIgnoreCase)
                            || json.Contains("\"force\": true", StringComparison.OrdinalIgnoreCase);
            return new VersionInfo(versionCode, versionName, apkUrl!, fallbackNotes, forceFlag);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the key regardless of letter case, then skips the colon, whitespace and an optional
    /// opening quote, so both "versionCode": 17 and "versionCode":"17" give 17. Returns 0 when the
    /// key is absent or no number follows.
    /// </summary>
    private static int ReadInt(string json, string key)
    {
        var pattern = $"\"{key}\"";
        var idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return 0;
        idx = json.IndexOf(':', idx + pattern.Length);
        if (idx < 0) return 0;
        idx++;
        while (idx < json.Length && (char.IsWhiteSpace(json[idx]) || json[idx] == '"')) idx++;
        var start = idx;
        while (idx < json.Length && (char.IsDigit(json[idx]) || json[idx] == '-')) idx++;
        return int.TryParse(json.AsSpan(start, idx - start), out var value) ? value : 0;
    }

    /// <summary>
    /// Returns the text between the first pair of quotes after the key's colon; for "notes":
    /// "Fixes" it returns Fixes.
    /// </summary>
    private static string? ReadString(string json, string key)
    {
        var pattern = $"\"{key}\"";
        var idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        idx = json.IndexOf(':', idx + pattern.Length);
        if (idx < 0) return null;
        idx = json.IndexOf('"', idx + 1);
        if (idx < 0) return null;
        var end = json.IndexOf('"', idx + 1);
        if (end < 0) return null;
        return json.Substring(idx + 1, end - idx - 1);
    }

    private static void PromptUpdate(Activity activity, VersionInfo info)
    {
        if (activity.IsFinishing)
            return;
        // Lets only one update dialog be open at a time.
        if (_promptOpen)
            return;

        _promptOpen = true;
        try
        {
            var localName = GetLocalVersionName(activity);
            var message =
                "New update available. Please update.\n\n" +
                $"Installed:  v{localName}\n" +
                $"Latest:       v{info.VersionName}\n\n" +
                (string.IsNullOrWhiteSpace(info.Notes) ? "This update includes print and alignment fixes." : info.Notes) +
                "\n\nTap Update, wait for the download to finish, then tap Install.";

            // For a forced update the dialog cannot be cancelled by the back key or an outside
            // touch and has no Later button, so Update now is its only action.
            var builder = new AlertDialog.Builder(activity)
                .SetTitle("New update available")
                .SetMessage(message)
                .SetCancelable(!info.Force)
                .SetPositiveButton("Update now", (_, _) =>
                {
                    // Cleared before the download starts, so a later check can prompt again once
                    // this attempt ends.
                    _promptOpen = false;
                    BeginDownloadAndInstall(activity, info);
                });

            if (!info.Force)
            {
                builder.SetNegativeButton("Later", (_, _) => _promptOpen = false);
                builder.SetOnCancelListener(new CancelListener(() => _promptOpen = false));
            }
            else
            {
                builder.SetOnDismissListener(new DismissListener(() => _promptOpen = false));
            }

            var dialog = builder.Create();
            dialog.SetCanceledOnTouchOutside(!info.Force);
            dialog.Show();
        }
        catch
        {
            _promptOpen = false;
            // Rethrown so ShowPromptWhenReadyAsync treats the failure as retryable.
            throw;
        }
    }

    private static void BeginDownloadAndInstall(Activity activity, VersionInfo info)
    {
        if (_downloading) return;

        // From API 26 the app needs the per-app unknown-sources permission. Without it, the code
        // opens that settings screen and returns without downloading.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            var pm = activity.PackageManager;
            if (pm is not null && !pm.CanRequestPackageInstalls())
            {
                Toast.MakeText(activity, "Allow install from this app, then tap Update again.", ToastLength.Long)?.Show();
                try
                {
                    var intent = new Intent(Android.Provider.Settings.ActionManageUnknownAppSources,
                        Android.Net.Uri.Parse("package:" + activity.PackageName));
                    activity.StartActivity(intent);
                }
                catch
                {
                }

                return;
            }
        }

        // Set only after the permission check passes, so a missing permission never blocks a later
        // download.
        _downloading = true;
        var container = new LinearLayout(activity) { Orientation = Orientation.Vertical };
        container.SetPadding(48, 36, 48, 16);
        var status = new TextView(activity) { Text = "Preparing download…", TextSize = 15 };
        var bar = new ProgressBar(activity, null, Android.Resource.Attribute.ProgressBarStyleHorizontal)
        {
            Indeterminate = true,
            Max = 100
        };
        var hint = new TextView(activity)
        {
            Text = "Keep this screen open. After download, tap Install.",
            TextSize = 12
        };
        hint.SetPadding(0, 16, 0, 0);
        container.AddView(status);
        container.AddView(bar);
        container.AddView(hint);

        var progressDialog = new AlertDialog.Builder(activity)
            .SetTitle("Installing update")
            .SetView(container)
            .SetCancelable(false)
            .Create();
        progressDialog?.Show();

        _ = Task.Run(async () =>
        {
            Java.IO.File? apkFile = null;
            try
            {
                // Prefers the internal cache directory, falling back to external cache and then
                // the public Download folder.
                var dir = activity.CacheDir ?? activity.ExternalCacheDir ??
                          new Java.IO.File(Android.OS.Environment.ExternalStorageDirectory, "Download");
                apkFile = new Java.IO.File(dir, "ElrarenOnCloud-update.apk");
                // Removes a file left by an earlier attempt so the new download starts from an
                // empty file.
                if (apkFile.Exists())
                    apkFile.Delete();

                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                // Reads headers first so the body can be streamed in chunks with progress, instead
                // of being buffered whole.
                using var response = await http.GetAsync(info.ApkUrl, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // A length of -1 means the server gave no Content-Length, so the progress bar
                // stays indeterminate and shows kilobytes instead.
                var total = response.Content.Headers.ContentLength ?? -1L;
                await using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using (var output = File.Create(apkFile.AbsolutePath))
                {
                    var buffer = new byte[81920];
                    long copied = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length))
                               .ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        copied += read;
                        // Takes a per-chunk copy because the UI callback runs later, while copied
                        // keeps growing.
                        var copiedNow = copied;
                        activity.RunOnUiThread(() =>
                        {
                            if (total > 0)
                            {
                                // For example, 2,500,000 of 10,000,000 bytes gives 25%. Math.Min
                                // caps the value at 100 if more bytes arrive than the header
                                // announced.
                                var pct = (int)Math.Min(100, copiedNow * 100 / total);
                                bar.Indeterminate = false;
                                bar.Progress = pct;
                                status.Text = $"Downloading update… {pct}%";
                            }
                            else
                            {
                                bar.Indeterminate = true;
                                status.Text = $"Downloading update… {copiedNow / 1024} KB";
                            }
                        });
                    }
                }

                // Runs after the output stream is disposed, so the installer receives a fully
                // written file.
                activity.RunOnUiThread(() =>
                {
                    bar.Indeterminate = false;
                    bar.Progress = 100;
                    status.Text = "Download complete. Opening installer…";
                    hint.Text = "On the next screen tap Install, then Open.";
                    InstallApk(activity, apkFile!);
                    progressDialog?.Dismiss();
                });
            }
            catch (Exception ex)
            {
                activity.RunOnUiThread(() =>
                {
                    progressDialog?.Dismiss();
                    Toast.MakeText(activity, "Update download failed: " + ex.Message, ToastLength.Long)?.Show();
                });
            }
            finally
            {
                // Reset in finally so both success and failure allow another download.
                _downloading = false;
            }
        });
    }

    private static void InstallApk(Activity activity, Java.IO.File apkFile)
    {
        try
        {
            Intent intent;
            // From API 24 the file is shared as a content URI through the FileProvider authority
            // package name + ".fileprovider", with read permission granted to the installer.
            // Earlier versions pass a plain file URI.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                var uri = FileProvider.GetUriForFile(
                    activity,
                    activity.PackageName + ".fileprovider",
                    apkFile);
                intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(uri, "application/vnd.android.package-archive");
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                intent.AddFlags(ActivityFlags.NewTask);
            }
            else
            {
                intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(Android.Net.Uri.FromFile(apkFile), "application/vnd.android.package-archive");
                intent.AddFlags(ActivityFlags.NewTask);
            }

            activity.StartActivity(intent);
            Toast.MakeText(activity, "Tap Install, then Open to finish the update.", ToastLength.Long)?.Show();
        }
        catch (Exception ex)
        {
            Toast.MakeText(activity, "Unable to open installer: " + ex.Message, ToastLength.Long)?.Show();
        }
    }

    /// <summary>
    /// Java-side wrapper that lets the dialog's cancel callback run a managed action; the dismiss
    /// wrapper below does the same for dismissal.
    /// </summary>
    private sealed class CancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
    {
        private readonly Action _onCancel;

        public CancelListener(Action onCancel)
        {
            _onCancel = onCancel;
        }

        public void OnCancel(IDialogInterface? dialog) => _onCancel();
    }

    private sealed class DismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
    {
        private readonly Action _onDismiss;

        public DismissListener(Action onDismiss)
        {
            _onDismiss = onDismiss;
        }

        public void OnDismiss(IDialogInterface? dialog) => _onDismiss();
    }

    /// <summary>
    /// The version code is compared against the installed build. Force decides whether the dialog
    /// can be skipped.
    /// </summary>
    private sealed record VersionInfo(
        int VersionCode,
        string VersionName,
        string ApkUrl,
        string Notes,
        bool Force);
}
