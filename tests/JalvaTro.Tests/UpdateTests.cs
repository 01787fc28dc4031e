/*
 * Checks the app's self-update against a local Portal web server whose handler serves a version
 * file, an optional APK and a kiosk page, and answers 404 for any other path. Each test starts a
 * Host, which fetches the version file on its own. The test then follows the host's reported
 * lines: the update dialog, the button presses, the download, the installer launch and the toast.
 * The installed version shown in the dialogs is v1.5.7.
 */
using Microsoft.AspNetCore.Http;

namespace JalvaTro.Tests;

/// <summary>The app update: version check, prompt, download and installer, against the portal served here.</summary>
public class UpdateTests
{
    const string Apk = "https://portal.example/site/downloads/app.apk";

    /// <summary>
    /// The APK path only matches when bytes are given; without them it falls through to 404.
    /// </summary>
    static Portal Serve(string versionJson, byte[]? apk = null) => new(async context =>
    {
        switch (context.Request.Path.Value)
        {
            case "/site/downloads/version.json": await context.Response.WriteAsync(versionJson); break;
            case "/site/downloads/app.apk" when apk is not null: await context.Response.Body.WriteAsync(apk); break;
            case "/hr/thumb-kiosk": await context.Response.WriteAsync("<html>kiosk</html>"); break;
            default: context.Response.StatusCode = 404; break;
        }
    });

    [Fact]
    public void Newer_version_is_offered_with_its_notes()
    {
        using var portal = Serve("{\"versionCode\":200,\"versionName\":\"1.6.0\",\"notes\":\"Faster printing\"}");
        using var host = new Host();
        // versionCode 200 is newer than the installed build, so the dialog shows both version
        // names, then the notes, then the install hint and its two buttons.
        Assert.Equal("dialog New update available: New update available. Please update. Installed: v1.5.7 Latest: v1.6.0 "
                     + "Faster printing Tap Update, wait for the download to finish, then tap Install. [Update now, Later]",
            host.Expect("dialog "));
        host.Send("button Later");
        host.Expect("dialog closed");
    }

    [Fact]
    public void Update_now_downloads_the_apk_and_opens_the_installer()
    {
        // 300,000 random bytes make the byte-for-byte comparison at the end prove that the whole
        // download was saved.
        var apk = new byte[300_000];
        Random.Shared.NextBytes(apk);
        using var portal = Serve($"{{\"versionCode\":200,\"versionName\":\"1.6.0\",\"apkUrl\":\"{Apk}\"}}", apk);
        using var host = new Host();
        host.Expect("dialog New update available");
        host.Send("button Update now");
        host.Expect("dialog Installing update: Preparing download…");
        // The installer is opened through a file-provider content URI, while the saved file is
        // read from the cache folder under the data directory.
        host.Expect("start android.intent.action.VIEW content://com.jalvatro.app.fileprovider/updates/ElrarenOnCloud-update.apk "
                    + "application/vnd.android.package-archive");
        host.Expect("toast Tap Install, then Open to finish the update.");
        Assert.Equal(apk, File.ReadAllBytes(Path.Combine(host.DataDir, "cache", "ElrarenOnCloud-update.apk")));
    }

    [Fact]
    public void Version_file_rules_decide_the_prompt()
    {
        // Neither version file prompts: code 157 matches the installed v1.5.7, and a file with
        // only a versionName, even 9.0, has no code to compare.
        foreach (var json in new[] { "{\"versionCode\":157,\"versionName\":\"1.5.7\"}", "{\"versionName\":\"9.0\"}" })
        {
            using var portal = Serve(json);
            using var host = new Host();
            host.Expect("page-finished " + Portal.LaunchUrl);
            // The test waits until the launch page has loaded, then watches four seconds of output
            // for any dialog.
            Assert.DoesNotContain(host.During(4000), l => l.StartsWith("dialog"));
        }

        // Spaces and a trailing comma still parse. The apkUrl with an extra "x" hits the 404
        // default, so the failed download shows as a toast.
        using (var portal = Serve("{\"versionCode\": 300, \"versionName\": \"2.0\", \"apkUrl\": \"" + Apk + "x\",}"))
        using (var host = new Host())
        {
            Assert.Contains("Latest: v2.0 ", host.Expect("dialog New update available"));
            host.Send("button Update now");
            host.Expect("toast Update download failed: Response status code does not indicate success: 404");
        }

        // With force set and no versionName, the dialog shows Latest as v201 with the default
        // notes and offers only Update now.
        using (var portal = Serve("{\"versionCode\":201,\"force\":true}"))
        using (var host = new Host())
        {
            Assert.EndsWith("Latest: v201 This update includes print and alignment fixes. Tap Update, wait for the download "
                            + "to finish, then tap Install. [Update now]", host.Expect("dialog New update available"));
            host.Send("back").Send("button Later");
            // Neither the back key nor a "Later" press may close a forced update dialog.
            Assert.DoesNotContain(host.During(500), l => l.StartsWith("dialog closed"));
        }
    }
}
