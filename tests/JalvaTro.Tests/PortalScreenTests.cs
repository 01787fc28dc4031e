/*
 * Drives the host example as a separate process, against a local HTTPS portal or none, and checks
 * through its printed lines what the app's main screen does: window flags, portal loads and their
 * failures, the status page links, the script bridge, back, resume and the camera permission.
 * Expect skips lines until one starts with the given text, so the order of the Expect calls is the
 * order in which the host must print. Tests that need the portal reachable start a Portal before
 * the Host. Without one, the load fails and the status page follows.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;

namespace JalvaTro.Tests;

/// <summary>MainActivity's jobs on the portal screen, run through the host example.</summary>
public class PortalScreenTests
{
    /// <summary>
    /// The exact line the host prints when the app applies its immersive system UI flags, so a
    /// match means the full set was applied again.
    /// </summary>
    const string Immersive = "window systemui HideNavigation, Fullscreen, LayoutStable, LayoutHideNavigation, LayoutFullscreen, Immersive, ImmersiveSticky";

    [Fact]
    public void Kiosk_start_loads_the_portal_full_screen_and_injects_the_bridge()
    {
        using var portal = Portal.Pages("/hr/thumb-kiosk");
        using var host = new Host();
        host.Expect("window add KeepScreenOn");
        host.Expect(Immersive);
        host.Expect("load " + Portal.LaunchUrl);
        host.Expect("page-finished " + Portal.LaunchUrl);
        host.Expect("js (function(){try{window.ElrarenAndroid={available:true,kioskWrapper:true,kioskMode:true,getStatus:");
    }

    [Fact]
    public void A_failed_load_shows_the_status_page()
    {
        // A portal that answers every request with 503 must give an HTTP error toast, then the
        // status page.
        using (var portal = new Portal(context => { context.Response.StatusCode = 503; return Task.CompletedTask; }))
        using (var host = new Host())
        {
            host.Expect("toast Unable to load Elraren: HTTP 503");
            host.Expect("html https://elraren.local/status/: Unable to load");
        }

        // A self-signed certificate that the system does not trust, valid from a day before now to
        // a day after, must give an SSL error toast.
        using var key = RSA.Create(2048);
        var untrusted = new CertificateRequest("CN=portal.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using (var portal = new Portal(_ => Task.CompletedTask, untrusted))
        using (var host = new Host())
            host.Expect("toast Unable to load Elraren: SSL error: Untrusted");

        // The portal never answers, because the delay runs 60 s unless the request is aborted. No
        // toast may come within 23 s of the load, and the timeout toast must follow within 5 s
        // more, which bounds the app's load timeout.
        using (var portal = new Portal(context => Task.Delay(60000, context.RequestAborted)))
        using (var host = new Host())
        {
            host.Expect("load " + Portal.LaunchUrl);
            Assert.DoesNotContain(host.During(23000), l => l.StartsWith("toast"));
            host.Expect("toast Unable to load Elraren: Timed out loading", 5);
            host.Expect("html https://elraren.local/status/");
        }
    }

    [Fact]
    public void Status_page_links_retry_open_the_browser_and_switch_mode_for_good()
    {
        using var host = new Host();
        host.Expect("html https://elraren.local/status/");
        host.Send("tap elraren://retry");
        host.Expect("load " + Portal.LaunchUrl);
        host.Expect("html https://elraren.local/status/");
        host.Send("tap elraren://browser");
        host.Expect("start android.intent.action.VIEW " + Portal.LaunchUrl);
        // Switching mode moves to POS mode, whose start page is the login URL.
        host.Send("tap elraren://mode-toggle");
        host.Expect("toast POS mode enabled");
        host.Expect("load https://portal.example/login?_ixApp=1.5.7");
        host.Send("quit");
        Assert.True(host.Exited());

        // Same data folder: the mode chosen before quit must survive, so the new run starts at
        // login. No portal runs, so it fails to the status page.
        using var again = Host.InData(host.DataDir);
        again.Expect("load https://portal.example/login?_ixApp=1.5.7");
        again.Expect("html https://elraren.local/status/: Unable to load ElrarenOnCloud");
        again.Send("tap elraren://mode-toggle");
        again.Expect("toast Attendance Kiosk mode enabled");
        again.Expect("load " + Portal.LaunchUrl);
    }

    [Fact]
    public void Bridge_reports_its_status_and_closes_the_app()
    {
        using var host = new Host();
        host.Expect("html https://elraren.local/status/");
        host.Send("page isAvailable");
        host.Expect("returned true");
        host.Send("page getStatus");
        // configured is false and both printer fields are empty because this data folder is new.
        // versionCode 157 goes with version 1.5.7, which also appears in LaunchUrl.
        Assert.Equal("returned {\"available\":true,\"kioskWrapper\":true,\"kioskMode\":true,\"configured\":false,"
                     + "\"version\":\"1.5.7\",\"versionCode\":157,\"printerName\":\"\",\"printerAddress\":\"\"}",
            host.Expect("returned"));
        host.Send("page closeApp");
        // closeApp finishes the activity with result Canceled, and the host process must then exit
        // on its own.
        host.Expect("finish MainActivity Canceled");
        Assert.True(host.Exited());
    }

    [Fact]
    public void Biometric_prompt_lifts_the_immersive_flags_until_restored()
    {
        using var portal = Portal.Pages("/hr/thumb-kiosk");
        using var host = new Host();
        host.Expect("js (function(){try{window.ElrarenAndroid=");
        host.Send("page prepareBiometric");
        // Within a second the system UI becomes visible, Fullscreen is cleared, and the call
        // returns nothing, in exactly that order.
        Assert.Equal(new[] { "window systemui Visible", "window clear Fullscreen", "returned undefined" }, host.During(1000));
        host.Send("focus");
        // While the biometric prompt is up, regaining focus must not bring the immersive flags
        // back.
        Assert.Empty(host.During(500));
        host.Send("page restoreAfterBiometric");
        // restoreAfterBiometric puts the flags back within 2 s, and from then on each focus gain
        // applies them again.
        host.Expect(Immersive, 2);
        host.Send("focus");
        host.Expect(Immersive, 2);
    }

    [Fact]
    public void Back_goes_back_in_the_portal_and_leaves_from_the_login_or_kiosk_page()
    {
        using (var portal = Portal.Pages("/hr/thumb-kiosk", "/login", "/pos/orders"))
        using (var host = new Host())
        {
            host.Expect("page-finished " + Portal.LaunchUrl);
            // On the kiosk start page, back sends the app to the background.
            host.Send("back");
            host.Expect("background");
            host.Send("tap elraren://mode-toggle");
            host.Expect("page-finished https://portal.example/login");
            host.Send("tap https://portal.example/pos/orders");
            host.Expect("page-finished https://portal.example/pos/orders");
            // In POS mode, back from another portal page loads the login URL again rather than
            // staying, and back from login goes to the background.
            host.Send("back");
            host.Expect("load https://portal.example/login?_ixApp=1.5.7");
            host.Expect("page-finished https://portal.example/login");
            host.Send("back");
            host.Expect("background");
        }

        // Without a portal, back from the status page also goes to the background.
        using var unreachable = new Host();
        unreachable.Expect("html https://elraren.local/status/");
        unreachable.Send("back");
        unreachable.Expect("background");
    }

    [Fact]
    public void Resume_reloads_a_blank_page_and_leaves_a_portal_page()
    {
        using var portal = Portal.Pages("/hr/thumb-kiosk");
        using var host = new Host();
        host.Expect("page-finished " + Portal.LaunchUrl);
        host.Send("pause").Send("resume");
        // Pausing and resuming on a loaded portal page must not reload it.
        Assert.DoesNotContain(host.During(1000), l => l.StartsWith("load"));
        // Once the view shows about:blank, pausing and resuming must reload the launch URL within
        // 2 s.
        host.Send("tap about:blank");
        host.Expect("page-finished about:blank");
        host.Send("pause").Send("resume");
        host.Expect("load " + Portal.LaunchUrl, 2);
    }

    [Fact]
    public void Page_camera_request_follows_the_camera_permission()
    {
        using var host = new Host();
        host.Expect("html https://elraren.local/status/");
        host.Send("webcam");
        host.Expect("webcam granted");
        // While the camera permission is denied, the app asks for it, the host answers Denied, and
        // the page's capture request is denied. Allowing it again restores the grant.
        host.Send("deny android.permission.CAMERA").Send("webcam");
        host.Expect("permissions asked android.permission.CAMERA -> Denied");
        host.Expect("webcam denied");
        host.Send("allow android.permission.CAMERA").Send("webcam");
        host.Expect("webcam granted");
    }
}
