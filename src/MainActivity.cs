using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Graphics;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.WebKit;
using Java.Interop;
using SslError = Android.Net.Http.SslError;

namespace JalvaTro
{
    [Activity(Label = "@string/app_name", MainLauncher = true,
              Theme = "@android:style/Theme.Material.Light.NoActionBar",
              HardwareAccelerated = true,
              ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout |
                                     ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : Activity
    {
        private const int PermissionRequestCode = 4201;
        private const int CameraPermissionRequestCode = 4202;
        private const int BarcodeScanRequestCode = 4301;
        const int LoadTimeoutMs = 25000;

     
        WebView _mainWebView;

        WebView _printWebView;
        ProgressBar _progress;
        bool _printing;
        int _printJob;
        Java.Lang.Runnable _printWatchdog;
        bool _pageFinished;
        bool _showingError;
        bool _kioskWrapperMode;
        bool _biometricActive;
        PermissionRequest _pendingWebPermission;
        bool _pendingStartScan;
        readonly BluetoothEscPosPrinter _printer = new();
        Handler _timeoutHandler;
        Java.Lang.Runnable _timeoutRunnable;
        bool _skipNextResumeCheck = true;
        
        sealed class BridgeWebViewClient : WebViewClient
        {
            readonly MainActivity _activity;

            public BridgeWebViewClient(MainActivity activity)
            {
                _activity = activity;
            }

            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                var url = request?.Url?.ToString() ?? "";
                if (url.StartsWith("elraren://retry", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.RetryLoad();
                    return true;
                }

                if (url.StartsWith("elraren://browser", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.OpenInBrowser();
                    return true;
                }

                if (url.StartsWith("elraren://mode-toggle", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.ToggleAppMode();
                    return true;
                }

                return false;
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                url = url ?? "";
                if (url.StartsWith("elraren://retry", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.RetryLoad();
                    return true;
                }

                if (url.StartsWith("elraren://browser", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.OpenInBrowser();
                    return true;
                }

                if (url.StartsWith("elraren://mode-toggle", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.ToggleAppMode();
                    return true;
                }

                return false;
            }

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);

                if (string.IsNullOrWhiteSpace(url) ||
                    url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                    url.Contains("elraren.local", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    _activity.OnPageFinished(url);
                }
            }

            public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
            {
                handler?.Cancel();
                _activity.OnLoadFailed("SSL error: " + (error?.PrimaryError.ToString() ?? "unknown"));
            }

            public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
            {
                base.OnReceivedError(view, request, error);
                if (request != null && request.IsForMainFrame)
                {
                    _activity.OnLoadFailed(error?.Description ?? "network error");
                }
            }

            public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
            {
                base.OnReceivedHttpError(view, request, errorResponse);
                if (request != null && request.IsForMainFrame)
                {
                    _activity.OnLoadFailed("HTTP " + (errorResponse?.StatusCode.ToString() ?? "?"));
                }
            }

            public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
            {
                base.OnReceivedError(view, errorCode, description, failingUrl);
                _activity.OnLoadFailed(description ?? errorCode.ToString());
            }
        }

        // Dedicated WebChromeClient that handles web permission
        // prompts (camera for barcode scanner, etc.)
        // and reports page-load progress.
        sealed class KioskWebChromeClient : WebChromeClient
        {
            private readonly MainActivity _activity;
            public KioskWebChromeClient(MainActivity activity) { _activity = activity; }

            public override void OnProgressChanged(WebView view, int newProgress)
            {
                _activity.OnLoadProgress(newProgress);
            }

            public override void OnPermissionRequest(PermissionRequest request)
            {
                if (request == null) return;
                try { _activity.GrantWebPermission(request); }
                catch { try { request.Deny(); } catch { } }
            }

            public override void OnPermissionRequestCanceled(PermissionRequest request)
            {
                _activity.ClearPendingWebPermission(request);
            }
        }

        // Lighter progress-only chrome client.
        sealed class ProgressChromeClient : WebChromeClient
        {
            private readonly MainActivity _activity;
            public ProgressChromeClient(MainActivity activity) { _activity = activity; }
            public override void OnProgressChanged(WebView view, int newProgress)
            {
                _activity.OnLoadProgress(newProgress);
            }
        }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            _mainWebView = FindViewById<WebView>(Resource.Id.webView)!;
            _progress = FindViewById<ProgressBar>(Resource.Id.loadProgress)!;
            _timeoutHandler = new Handler(Looper.MainLooper!);

            CookieManager.Instance?.SetAcceptCookie(true);

            _kioskWrapperMode = AppSettings.IsKioskMode(this);
            ConfigureMainWebView();

            if (AppSettings.ShouldClearWebViewCache(this))
            {
                try { _mainWebView?.ClearCache(true); } catch { }
            }

            EnsureRuntimePermissions();
            if (_kioskWrapperMode)
            {
                ApplyKioskShell();
            }

            StartServerLoad();
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (_skipNextResumeCheck)
            {
                _skipNextResumeCheck = false;
                AppUpdateChecker.CheckAsync(this, false);
                return;
            }

            EnsureServerPageVisible();
            AppUpdateChecker.CheckAsync(this, false);
        }

        void EnsureServerPageVisible()
        {
            if (_mainWebView == null || _showingError)
            {
                return;
            }

            // Don't clobber a page the web app is already showing — only reload if we
            // somehow returned to a blank or local diagnostic page.
            var current = _mainWebView.Url ?? "";
            if (!_pageFinished)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(current) ||
                current.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                current.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                current.Contains("elraren.local", StringComparison.OrdinalIgnoreCase))
            {
                StartServerLoad();
            }
        }

        void StartServerLoad()
        {
            if (_mainWebView == null)
            {
                return;
            }

            _pageFinished = false;
            _showingError = false;

            if (_progress != null)
            {
                _progress.Visibility = ViewStates.Visible;
            }

            try { _mainWebView.StopLoading(); } catch { }

            ArmLoadTimeout();
            _mainWebView.LoadUrl(AppSettings.GetLaunchUrl(this));
        }

        void ApplyKioskShell()
        {
            Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
            ApplyImmersiveMode();
        }

        void ApplyImmersiveMode()
        {
            // Respect biometric scan windows — never re-cover system UI
            // while WebAuthn is talking to the OS prompt.
            if (_biometricActive) return;
            if (BuildVersionCodes.Kitkat > Build.VERSION.SdkInt) return;
            if (Window?.DecorView == null) return;

            var flags =
                  SystemUiFlags.Immersive
                | SystemUiFlags.ImmersiveSticky
                | SystemUiFlags.Fullscreen
                | SystemUiFlags.HideNavigation
                | SystemUiFlags.LayoutFullscreen
                | SystemUiFlags.LayoutHideNavigation
                | SystemUiFlags.LayoutStable;

            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)flags;
        }

        /// <summary>
        /// Called by the page JS (via the JS bridge) before invoking
        /// navigator.credentials.get/create so the OS fingerprint prompt is not
        /// covered by our fullscreen immersive flags.
        /// </summary>
        public void PrepareForBiometric()
        {
            _biometricActive = true;
            if (Window?.DecorView == null) return;
            Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible;
            try { Window.ClearFlags(WindowManagerFlags.Fullscreen); }
            catch { }
        }

        public void RestoreAfterBiometric()
        {
            _biometricActive = false;
            if (_kioskWrapperMode && IsOnKioskPage())
            {
                ApplyImmersiveMode();
            }
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);
            if (hasFocus && !_biometricActive && _kioskWrapperMode && IsOnKioskPage())
            {
                ApplyImmersiveMode();
            }
        }

        static bool IsKioskUrl(string url)
        {
            return !string.IsNullOrWhiteSpace(url) &&
                   url.Contains("/hr/thumb-kiosk", StringComparison.OrdinalIgnoreCase);
        }

        bool IsOnKioskPage()
        {
            return IsKioskUrl(_mainWebView?.Url);
        }

        void ArmLoadTimeout()
        {
            CancelLoadTimeout();
            _timeoutRunnable = new Java.Lang.Runnable(() =>
            {
                if (_pageFinished || _showingError)
                {
                    return;
                }

                OnLoadFailed("Timed out loading https://ixpertoncloud.com/login");
            });
            _timeoutHandler?.PostDelayed(_timeoutRunnable, LoadTimeoutMs);
        }

        void CancelLoadTimeout()
        {
            if (_timeoutHandler != null && _timeoutRunnable != null)
            {
                _timeoutHandler.RemoveCallbacks(_timeoutRunnable);
            }

            _timeoutRunnable = null;
        }

        void ConfigureMainWebView()
        {
            if (_mainWebView == null)
            {
                return;
            }

#if DEBUG
            WebView.SetWebContentsDebuggingEnabled(true);
#endif

            var settings = _mainWebView.Settings!;
            settings.JavaScriptEnabled = true;
            settings.DomStorageEnabled = true;
            settings.DatabaseEnabled = true;
            settings.LoadWithOverviewMode = true;
            settings.UseWideViewPort = true;
            settings.BuiltInZoomControls = false;
            settings.DisplayZoomControls = false;
            settings.MediaPlaybackRequiresUserGesture = false;
            settings.AllowFileAccess = true;
            settings.AllowContentAccess = true;
            settings.JavaScriptCanOpenWindowsAutomatically = true;
            settings.SetSupportMultipleWindows(false);
            settings.CacheMode = CacheModes.Default;
            settings.MixedContentMode = MixedContentHandling.AlwaysAllow;

            CookieManager.Instance?.SetAcceptThirdPartyCookies(_mainWebView, true);

            _mainWebView.SetLayerType(LayerType.Hardware, null);
            _mainWebView.AddJavascriptInterface(new ElrarenAndroidBridge(this), "ElrarenAndroidBridge");
            _mainWebView.SetWebViewClient(new BridgeWebViewClient(this));
            _mainWebView.SetWebChromeClient(new KioskWebChromeClient(this));
            EnableWebAuthenticationIfSupported(settings);

            if (_kioskWrapperMode)
            {
                try
                {
                    _mainWebView.EvaluateJavascript(
                        "window.ElrarenAndroid=window.ElrarenAndroid||{available:true,kioskWrapper:true,kioskMode:true};",
                        null);
                }
                catch
                {
                }
            }
        }

        static void EnableWebAuthenticationIfSupported(WebSettings? settings)
        {
            try
            {
                if (!WebViewFeature.IsFeatureSupported("WEB_AUTHENTICATION"))
                {
                    return;
                }

                WebSettingsCompat.SetWebAuthenticationSupport(settings, 2);
            }
            catch
            {
            }
        }

        internal void OnLoadProgress(int progress)
        {
            if (_progress == null || _showingError)
            {
                return;
            }

            if (progress >= 100)
            {
                _progress.Visibility = ViewStates.Gone;
                return;
            }

            _progress.Visibility = ViewStates.Visible;
            _progress.Progress = progress;
        }

        internal void OnPageFinished(string url)
        {
            _pageFinished = true;
            CancelLoadTimeout();
            OnLoadProgress(100);
            CookieManager.Instance?.Flush();

            if (_kioskWrapperMode && IsKioskUrl(url))
            {
                ApplyKioskShell();
            }

            InjectBridgeScript();
            AppUpdateChecker.CheckAsync(this, true);
        }

        internal void OnLoadFailed(string description)
        {
            if (_showingError)
            {
                return;
            }

            _showingError = true;
            CancelLoadTimeout();

            if (_progress != null)
            {
                _progress.Visibility = ViewStates.Gone;
            }

            Toast.MakeText(this, "Unable to load Elraren: " + description, ToastLength.Long)?.Show();
            ShowStatusHtml(
                "Unable to load ElrarenOnCloud",
                description + "<br/><br/>URL: https://ixpertoncloud.com/login",
                showRetry: true);
        }

        void ShowStatusHtml(string title, string message, bool showRetry)
        {
            var mode = AppSettings.IsKioskMode(this) ? "Attendance Kiosk" : "POS / ERP";
            var toggleTarget = AppSettings.IsKioskMode(this) ? "Switch to POS mode" : "Switch to Kiosk mode";
            var retry = showRetry
                ? "<p><a href='elraren://retry' style='display:inline-block;padding:12px 18px;background:#E67E22;color:#fff;text-decoration:none;border-radius:6px;'>Retry</a> &nbsp; <a href='elraren://browser' style='display:inline-block;padding:12px 18px;background:#2c3e50;color:#fff;text-decoration:none;border-radius:6px;'>Open in Chrome</a> &nbsp; <a href='elraren://mode-toggle' style='display:inline-block;padding:12px 18px;background:#455a64;color:#fff;text-decoration:none;border-radius:6px;'>" + toggleTarget + "</a></p>"
                : "";
            var html = "<!DOCTYPE html><html><head><meta name='viewport' content='width=device-width, initial-scale=1'/>" +
                       "<style>body{font-family:sans-serif;padding:24px;color:#222;background:#fff}" +
                       "h2{margin:0 0 12px}p{line-height:1.4;color:#444}</style></head><body>" +
                       "<h2>" + title + "</h2><p>" + message + "</p>" + retry +
                       "<p style='font-size:12px;color:#888;margin-top:24px'>ElrarenOnCloud Android 1.5.0 · " + mode + "</p></body></html>";
            _mainWebView?.LoadDataWithBaseURL("https://elraren.local/status/", html, "text/html", "UTF-8", null);
        }

        internal void RetryLoad()
        {
            StartServerLoad();
        }

        internal void OpenInBrowser()
        {
            try
            {
                var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(AppSettings.GetLaunchUrl(this)));
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Toast.MakeText(this, "Cannot open browser: " + ex.Message, ToastLength.Long)?.Show();
            }
        }

        internal void ToggleAppMode()
        {
            AppSettings.ToggleAppMode(this);
            _kioskWrapperMode = AppSettings.IsKioskMode(this);
            Toast.MakeText(this, _kioskWrapperMode ? "Attendance Kiosk mode enabled" : "POS mode enabled — opens login", ToastLength.Long)?.Show();
            StartServerLoad();
        }

        internal void InjectBridgeScript()
        {
            var kioskJs = AppSettings.IsKioskMode(this) ? "true" : "false";
            var js =
                "(function(){try{window.ElrarenAndroid={available:true,kioskWrapper:" + kioskJs +
                ",kioskMode:" + kioskJs +
                ",getStatus:function(){try{return JSON.parse(ElrarenAndroidBridge.getStatus());}catch(e){return{available:true};}}," +
                "printHtml:function(html){ElrarenAndroidBridge.printHtml(html||'');}," +
                "printPdfBase64:function(b64){ElrarenAndroidBridge.printPdfBase64(b64||'');}," +
                "closeApp:function(){if(typeof ElrarenAndroidBridge.closeApp==='function')ElrarenAndroidBridge.closeApp();}," +
                "prepareBiometric:function(){try{if(typeof ElrarenAndroidBridge.prepareBiometric==='function')ElrarenAndroidBridge.prepareBiometric();}catch(e){}}," +
                "restoreAfterBiometric:function(){try{if(typeof ElrarenAndroidBridge.restoreAfterBiometric==='function')ElrarenAndroidBridge.restoreAfterBiometric();}catch(e){}}," +
                "scanBarcode:function(){try{if(typeof ElrarenAndroidBridge.scanBarcode==='function')ElrarenAndroidBridge.scanBarcode();}catch(e){}}};}catch(e){}})();";
            _mainWebView?.EvaluateJavascript(js, null);
        }

        /// <summary>
        /// Thermal path: converts the base64 PDF to ESC/POS raster bytes. No WebView.
        /// </summary>
        public void PrintPdfFromBridge(string base64)
        {
            if (_printing)
            {
                ShowToast("Print already in progress…");
                return;
            }

            if (string.IsNullOrWhiteSpace(base64))
            {
                ShowToast("Nothing to print (empty PDF).");
                return;
            }

            EnsureRuntimePermissions();

            var printerAddress = ResolvePrinterAddress();
            if (string.IsNullOrWhiteSpace(printerAddress))
            {
                ShowToast(_printer.LastError ?? "No Bluetooth printer found. Pair Posiflow in Android Settings.");
                return;
            }

            var printerName = AppSettings.GetPrinterName(this);
            if (string.IsNullOrWhiteSpace(printerName))
            {
                printerName = printerAddress;
            }

            _printing = true;
            _printJob++;
            ShowToast("Printing to " + printerName + "…");
            ArmPrintWatchdog();

            var cacheDir = CacheDir?.AbsolutePath ?? System.IO.Path.GetTempPath();
            var job = _printJob;
            Task.Run(() =>
            {
                try
                {
                    var escData = PdfEscPosConverter.ToEscPos(base64, cacheDir);
                    if (escData == null || escData.Length == 0)
                    {
                        RunOnUiThread(() => FinishPrint(false, "Could not convert PDF for the printer.", job));
                        return;
                    }

                    var ok = _printer.Print(printerAddress, escData);
                    RunOnUiThread(() =>
                    {
                        FinishPrint(ok, ok
                            ? "Sent to printer."
                            : "Print failed: " + (_printer.LastError ?? "unknown error"), job);
                    });
                }
                catch (Exception ex)
                {
                    RunOnUiThread(() => FinishPrint(false, "Print error: " + ex.Message, job));
                }
            });
        }

        /// <summary>
        /// Preferred path: render slip HTML off-screen, capture as bitmap, then send
        /// ESC/POS graphics to the printer.
        /// </summary>
        public void PrintHtmlFromBridge(string html)
        {
            if (_printing)
            {
                ShowToast("Print already in progress…");
                return;
            }

            if (string.IsNullOrWhiteSpace(html))
            {
                ShowToast("Nothing to print (empty slip).");
                return;
            }

            EnsureRuntimePermissions();

            var printerAddress = ResolvePrinterAddress();
            if (string.IsNullOrWhiteSpace(printerAddress))
            {
                ShowToast(_printer.LastError ?? "No Bluetooth printer found. Pair Posiflow in Android Settings.");
                return;
            }

            var printerName = AppSettings.GetPrinterName(this);
            if (string.IsNullOrWhiteSpace(printerName))
            {
                printerName = printerAddress;
            }

            _printing = true;
            _printJob++;
            ShowToast("Printing to " + printerName + "…");
            ArmPrintWatchdog();
            DestroyPrintWebView();

            // Off-screen WebView: must have non-zero size and be laid out for rendering.
            _printWebView = new WebView(this);
            var settings = _printWebView.Settings!;
            settings.JavaScriptEnabled = true;
            settings.DomStorageEnabled = true;
            settings.LoadWithOverviewMode = false;
            settings.UseWideViewPort = true;
            settings.SetSupportZoom(false);
            settings.BuiltInZoomControls = false;
            settings.BlockNetworkImage = false;
            _printWebView.SetInitialScale(100);
            _printWebView.SetLayerType(LayerType.Software, null);

            const int captureWidth = 576;
            const int captureHeight = 5000;
            _printWebView.LayoutParameters = new Android.Widget.FrameLayout.LayoutParams(
                captureWidth,
                captureHeight)
            {
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            _printWebView.Alpha = 0.01f; // nearly invisible but still rendered

            var root = FindViewById<Android.Views.ViewGroup>(Android.Resource.Id.Content);
            root?.AddView(_printWebView);

            var client = new PrintCaptureWebViewClient(this, printerAddress);
            _printWebView.SetWebViewClient(client);
            _printWebView.LoadDataWithBaseURL(
                "https://ixpertoncloud.com/",
                html,
                "text/html",
                "UTF-8",
                null);

            // Fallback if onPageFinished fires late.
            _timeoutHandler?.PostDelayed(new Java.Lang.Runnable(() =>
            {
                client.StartIfNeeded(_printWebView);
            }), 2500);
        }

        void ArmPrintWatchdog()
        {
            CancelPrintWatchdog();
            _printWatchdog = new Java.Lang.Runnable(() =>
            {
                if (!_printing)
                {
                    return;
                }

                FinishPrint(false, "Print timed out. Check that KPC307 is on and paired, then try Print again.", _printJob);
            });
            _timeoutHandler?.PostDelayed(_printWatchdog, 20000);
        }

        void CancelPrintWatchdog()
        {
            if (_timeoutHandler != null && _printWatchdog != null)
            {
                _timeoutHandler.RemoveCallbacks(_printWatchdog);
            }

            _printWatchdog = null;
        }

        void FinishPrint(bool ok, string message, int job)
        {
            if (job != _printJob)
            {
                return; // a job that already timed out; a newer print is running
            }

            CancelPrintWatchdog();
            _printing = false;
            DestroyPrintWebView();
            ShowToast(message);
        }

        string? ResolvePrinterAddress()
        {
            var printers = _printer.GetBondedPrinters();
            if (printers.Count == 0)
            {
                return null;
            }

            var saved = AppSettings.GetPrinterAddress(this);
            if (!string.IsNullOrWhiteSpace(saved) &&
                printers.Any(p => string.Equals(p.Address, saved, StringComparison.OrdinalIgnoreCase)))
            {
                return saved;
            }

            var preferred = printers.FirstOrDefault(IsLikelyPrinter) ?? printers[0];
            AppSettings.Save(this, preferred.Address, preferred.Name);
            return preferred.Address;
        }

        static bool IsLikelyPrinter(BluetoothDeviceInfo device)
        {
            var name = (device.Name ?? "").ToLowerInvariant();
            return name.Contains("print") ||
                   name.Contains("posi") ||
                   name.Contains("kpc") ||
                   name.Contains("kp-") ||
                   name.Contains("kp_") ||
                   name.Contains("thermal") ||
                   name.Contains("receipt") ||
                   name.Contains("escpos") ||
                   name.Contains("blue tooth printer") ||
                   name.Contains("inner printer");
        }

        void ShowToast(string message)
        {
            Toast.MakeText(this, message, ToastLength.Long)?.Show();
        }

        internal void CaptureAndPrint(string printerAddress)
        {
            var job = _printJob;
            Task.Run(() =>
            {
                try
                {
                    var bitmap = CapturePrintWebView();
                    if (bitmap == null)
                    {
                        RunOnUiThread(() => FinishPrint(false, "Could not capture slip image for printing.", job));
                        return;
                    }

                    byte[]? escData;
                    using (bitmap)
                    {
                        escData = EscPosRasterEncoder.FromBitmap(bitmap);
                    }

                    if (escData == null || escData.Length == 0)
                    {
                        RunOnUiThread(() => FinishPrint(false, "Print data was empty.", job));
                        return;
                    }

                    var ok = _printer.Print(printerAddress, escData);
                    RunOnUiThread(() =>
                    {
                        FinishPrint(ok, ok
                            ? "Sent to printer."
                            : "Print failed: " + (_printer.LastError ?? "unknown error"), job);
                    });
                }
                catch (Exception ex)
                {
                    RunOnUiThread(() => FinishPrint(false, "Print error: " + ex.Message, job));
                }
            });
        }

        sealed class JsIntCallback : Java.Lang.Object, Android.Webkit.IValueCallback
        {
            readonly Action<int> _done;
            public JsIntCallback(Action<int> done) { _done = done; }

            public void OnReceiveValue(Java.Lang.Object value)
            {
                var text = value?.ToString()?.Trim().Trim('"') ?? "0";
                if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                {
                    parsed = 0;
                }

                _done((int)Math.Ceiling(parsed));
            }
        }

        Bitmap? CapturePrintWebView()
        {
            if (_printWebView == null)
            {
                return null;
            }

            Bitmap? result = null;
            var gate = new ManualResetEventSlim(false);

            RunOnUiThread(() =>
            {
                try
                {
                    // Measure full document height before capture.
                    _printWebView.EvaluateJavascript(
                        "(function(){var b=document.body,e=document.documentElement;" +
                        "return Math.max(b&&b.scrollHeight||0,e&&e.scrollHeight||0,b&&b.offsetHeight||0,400);})()",
                        new JsIntCallback(contentHeight =>
                        {
                            try
                            {
                                const int captureWidth = 576;
                                var captureHeight = Math.Min(8000, Math.Max(contentHeight + 16, 200));
                                _printWebView.LayoutParameters = new Android.Widget.FrameLayout.LayoutParams(
                                    captureWidth,
                                    captureHeight)
                                {
                                    Gravity = GravityFlags.Top | GravityFlags.Left
                                };
                                _printWebView.Measure(
                                    Android.Views.View.MeasureSpec.MakeMeasureSpec(captureWidth, Android.Views.MeasureSpecMode.Exactly),
                                    Android.Views.View.MeasureSpec.MakeMeasureSpec(captureHeight, Android.Views.MeasureSpecMode.Exactly));
                                _printWebView.Layout(0, 0, captureWidth, captureHeight);

                                result = Bitmap.CreateBitmap(captureWidth, captureHeight, Bitmap.Config.Argb8888!);
                                using var canvas = new Canvas(result);
                                canvas.DrawColor(Color.White);
                                _printWebView.Draw(canvas);
                            }
                            catch
                            {
                                result = null;
                            }
                            finally
                            {
                                gate.Set();
                            }
                        }));
                }
                catch
                {
                    result = null;
                    gate.Set();
                }
            });

            gate.Wait(TimeSpan.FromSeconds(8));
            return result;
        }

        void DestroyPrintWebView()
        {
            try
            {
                if (_printWebView != null)
                {
                    (_printWebView.Parent as Android.Views.ViewGroup)?.RemoveView(_printWebView);
                    _printWebView.StopLoading();
                    _printWebView.Destroy();
                }
            }
            catch
            {
            }

            _printWebView = null;
        }

        sealed class PrintCaptureWebViewClient : WebViewClient
        {
            readonly MainActivity _activity;
            readonly string _printerAddress;
            bool _started;

            public PrintCaptureWebViewClient(MainActivity activity, string printerAddress)
            {
                _activity = activity;
                _printerAddress = printerAddress;
            }

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                view?.PostDelayed(() => StartIfNeeded(view), 800);
            }

            public void StartIfNeeded(WebView view)
            {
                if (_started)
                {
                    return;
                }

                _started = true;

                _activity.CaptureAndPrint(_printerAddress);
            }
        }

        void EnsureRuntimePermissions()
        {
            var toRequest = new List<string>();

            if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
            {
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothConnect) != Permission.Granted)
                {
                    toRequest.Add(Android.Manifest.Permission.BluetoothConnect);
                }

                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothScan) != Permission.Granted)
                {
                    toRequest.Add(Android.Manifest.Permission.BluetoothScan);
                }
            }
            else if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
            {
                toRequest.Add(Android.Manifest.Permission.AccessFineLocation);
            }

            // Also request CAMERA so the barcode-scanner web flow works.
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera) != Permission.Granted)
            {
                toRequest.Add(Android.Manifest.Permission.Camera);
            }

            if (toRequest.Count > 0)
            {
                ActivityCompat.RequestPermissions(this, toRequest.ToArray(), PermissionRequestCode);
            }
        }

        internal void GrantWebPermission(Android.Webkit.PermissionRequest request)
        {
            var resources = request.GetResources();
            if (resources == null || resources.Length == 0)
            {
                request.Deny();
                return;
            }

            var wantsCamera = Array.Exists(resources, r =>
                r == Android.Webkit.PermissionRequest.ResourceVideoCapture);

            if (wantsCamera && ContextCompat.CheckSelfPermission(this,
                    Android.Manifest.Permission.Camera) != Permission.Granted)
            {
                _pendingWebPermission = request;
                ActivityCompat.RequestPermissions(this,
                    new[] { Android.Manifest.Permission.Camera },
                    CameraPermissionRequestCode);
                return;
            }

            request.Grant(resources);
        }

        internal void ClearPendingWebPermission(Android.Webkit.PermissionRequest request)
        {
            if (request != null && _pendingWebPermission == request)
            {
                _pendingWebPermission = null;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Settle the pending camera WebView permission request when
            // the user answers the OS prompt.
            if (_pendingWebPermission != null &&
                (requestCode == CameraPermissionRequestCode || requestCode == PermissionRequestCode))
            {
                try
                {
                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera) == Permission.Granted)
                    {
                        _pendingWebPermission.Grant(_pendingWebPermission.GetResources());
                    }
                    else
                    {
                        _pendingWebPermission.Deny();
                    }
                }
                catch { }
                _pendingWebPermission = null;
            }

            // Chain native barcode scan after the OS camera prompt if the
            // grant succeeded; otherwise unblock the JS caller with empty.
            if (_pendingStartScan &&
                (requestCode == CameraPermissionRequestCode || requestCode == PermissionRequestCode))
            {
                _pendingStartScan = false;
                if (ContextCompat.CheckSelfPermission(this,
                        Android.Manifest.Permission.Camera) == Permission.Granted)
                {
                    LaunchBarcodeScan();
                }
                else
                {
                    DeliverBarcodeToWeb("");
                }
            }
        }

        /// <summary>
        /// Called from the JS bridge's barcode scan request.
        /// Ensures CAMERA permission then launches the native scanner.
        /// </summary>
        public void StartBarcodeScan()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera)
                    != Permission.Granted)
            {
                _pendingStartScan = true;
                ActivityCompat.RequestPermissions(this,
                    new[] { Android.Manifest.Permission.Camera },
                    CameraPermissionRequestCode);
                return;
            }
            LaunchBarcodeScan();
        }

        void LaunchBarcodeScan()
        {
            try
            {
                var intent = new Intent(this, typeof(BarcodeScanActivity));
                StartActivityForResult(intent, BarcodeScanRequestCode);
            }
            catch
            {
                DeliverBarcodeToWeb("");
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode != BarcodeScanRequestCode) return;

            var code = (resultCode == Result.Ok && data != null)
                ? (data.GetStringExtra(BarcodeScanActivity.ExtraBarcode) ?? "")
                : "";
            DeliverBarcodeToWeb(code);
        }

        void DeliverBarcodeToWeb(string code)
        {
            // Route back into JS via the page's barcode-scanner helper.
            var safe = JsonSerializer.Serialize(code ?? "");
            _mainWebView?.EvaluateJavascript(
                "window.ixBarcodeScanner&&ixBarcodeScanner.onNativeResult&&" +
                "ixBarcodeScanner.onNativeResult(" + safe + ")", null);
        }

        public override void OnBackPressed()
        {
            var url = _mainWebView?.Url ?? "";
            var isLogin = url.Contains("/login", StringComparison.OrdinalIgnoreCase);

            // Kiosk wrapper: Back on the kiosk page moves the app to the background.
            if (_kioskWrapperMode && IsKioskUrl(url))
            {
                MoveTaskToBack(true);
                return;
            }

            if (isLogin || _mainWebView == null || !_mainWebView.CanGoBack())
            {
                MoveTaskToBack(true);
                return;
            }

            _mainWebView.GoBack();
        }
    }
}
