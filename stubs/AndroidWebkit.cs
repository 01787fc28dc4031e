// Stand-in for Android.Webkit and Android.Net: a WebView that fetches pages with HttpClient and
// reports them to its clients as a device's would, keeps their history, registers JavaScript
// interfaces for the page's calls, and shows the pages and scripts it is given. It renders no
// HTML and runs no script (a renderer is not rebuilt here).
using System.Net;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using JalvaTro.StandIn;

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string _text;
        Uri(string text) { _text = text; }
        public static Uri Parse(string text) => new(text);
        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);
        public override string ToString() => _text;
    }
}

namespace Android.Net.Http
{
    public enum SslErrorType { Untrusted = 3 }

    public sealed class SslError : Java.Lang.Object
    {
        public SslError(SslErrorType primaryError) { PrimaryError = primaryError; }
        public SslErrorType PrimaryError { get; }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public enum CacheModes { Default = -1 }
    public enum MixedContentHandling { AlwaysAllow = 0 }
    public enum ClientError { Unknown = -1 }

    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object? value); }

    public interface IWebResourceRequest
    {
        Android.Net.Uri? Url { get; }
        bool IsForMainFrame { get; }
    }

    sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }
        public Android.Net.Uri? Url { get; }
        /// <summary>
        /// Every request built here reports a main-frame load, unlike Android, which gives false
        /// for requests made by subframes.
        /// </summary>
        public bool IsForMainFrame => true;
    }

    public sealed class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(string description) { Description = description; }
        public string? Description { get; }
    }

    public sealed class WebResourceResponse : Java.Lang.Object
    {
        internal WebResourceResponse(int statusCode) { StatusCode = statusCode; }
        public int StatusCode { get; }
    }

    public sealed class SslErrorHandler : Java.Lang.Object
    {
        /// <summary>
        /// Cancel does nothing in this stub, whereas Android's handler stops the load when it is
        /// cancelled.
        /// </summary>
        public void Cancel() { }
    }

    public sealed class PermissionRequest : Java.Lang.Object
    {
        public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";
        readonly string[] _resources;
        internal PermissionRequest(params string[] resources) { _resources = resources; }
        public string[] GetResources() => _resources;
        public void Grant(string[] resources) => Device.Show("webcam granted");
        public void Deny() => Device.Show("webcam denied");
    }

    public sealed class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool BlockNetworkImage { get; set; }
        public CacheModes CacheMode { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
        public void SetSupportMultipleWindows(bool support) { }
        public void SetSupportZoom(bool support) { }
    }

    public sealed class CookieManager : Java.Lang.Object
    {
        public static CookieManager? Instance { get; } = new();
        public void SetAcceptCookie(bool accept) { }
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }
        public void Flush() { }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) =>
            ShouldOverrideUrlLoading(view, request.Url?.ToString() ?? "");
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error) => handler.Cancel();
        /// <summary>
        /// The default body is empty here, unlike Android, whose default forwards a main-frame
        /// error to the older four-argument overload, so that overload is never called by this
        /// stub.
        /// </summary>
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual void OnPermissionRequest(PermissionRequest request) => request.Deny();
        public virtual void OnPermissionRequestCanceled(PermissionRequest request) { }
    }

    public class WebView : ViewGroup
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        readonly List<(string Url, string? Html)> _history = new();
        int _index = -1;
        int _generation;
        WebViewClient _client = new();
        WebChromeClient _chrome = new();
        internal readonly Dictionary<string, Java.Lang.Object> Interfaces = new();

        public WebView(Context context) : base(context) { }

        public WebSettings? Settings { get; } = new();
        public string? Url => _index >= 0 ? _history[_index].Url : null;

        public static void SetWebContentsDebuggingEnabled(bool enabled) { }
        public void SetWebViewClient(WebViewClient client) => _client = client;
        public void SetWebChromeClient(WebChromeClient client) => _chrome = client;
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => Interfaces[name] = obj;
        public void SetInitialScale(int scaleInPercent) { }
        public void ClearCache(bool includeDiskFiles) { }
        public void Destroy() => StopLoading();
        public void StopLoading() => _generation++;
        public bool CanGoBack() => _index > 0;

        public void GoBack()
        {
            if (!CanGoBack()) return;
            var (url, html) = _history[--_index];
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            if (html is null) LoadUrl(url);
            else LoadDataWithBaseURL(url, html, "text/html", "UTF-8", null);
        }

        /// <summary>Shows the script; no script runs here, so its callback gets null.</summary>
        public void EvaluateJavascript(string script, IValueCallback? resultCallback)
        {
            Device.Show("js " + script);
            if (resultCallback is not null)
                Looper.MainLooper!.Post(() => resultCallback.OnReceiveValue(null));
        }

        public void LoadDataWithBaseURL(string? baseUrl, string data, string? mimeType, string? encoding, string? historyUrl)
        {
            var generation = ++_generation;
            // historyUrl, mimeType and encoding are ignored here; Android uses historyUrl as the
            // page's history entry, while this stub records baseUrl (or about:blank) and the HTML.
            var url = baseUrl ?? "about:blank";
            var text = Regex.Replace(Regex.Replace(data, "<(style|script)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " ");
            var links = Regex.Matches(data, "href=['\"]([^'\"]*)['\"]").Select(m => m.Groups[1].Value);
            Device.Show($"html {url}: {Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim()} | links: {string.Join(", ", links)}");
            Looper.MainLooper!.Post(() => Finished(generation, url, data));
        }

        public void LoadUrl(string url)
        {
            var generation = ++_generation;
            Device.Show("load " + url);
            if (url.StartsWith("about:") || url.StartsWith("data:"))
            {
                Looper.MainLooper!.Post(() => Finished(generation, url, null));
                return;
            }

            Task.Run(async () =>
            {
                Action report;
                try
                {
                    using var response = await Http.GetAsync(url);
                    var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? url;
                    report = response.IsSuccessStatusCode
                        ? () => Finished(generation, finalUrl, null)
                        : () => _client.OnReceivedHttpError(this, new WebResourceRequest(url), new WebResourceResponse((int)response.StatusCode));
                }
                catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
                {
                    report = () => _client.OnReceivedSslError(this, new SslErrorHandler(), new Android.Net.Http.SslError(Android.Net.Http.SslErrorType.Untrusted));
                }
                catch (Exception ex)
                {
                    var error = ex.GetBaseException().Message;
                    report = () => _client.OnReceivedError(this, new WebResourceRequest(url), new WebResourceError(error));
                }
                Looper.MainLooper!.Post(() =>
                {
                    if (generation == _generation) report();
                });
            });
        }

        void Finished(int generation, string url, string? html)
        {
            if (generation != _generation) return;
            if (_index < 0 || _history[_index] != (url, html))
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add((url, html));
                _index = _history.Count - 1;
            }
            // Progress is reported once, at 100, whereas Android also reports the progress reached
            // along the way.
            _chrome.OnProgressChanged(this, 100);
            Device.Show("page-finished " + url);
            _client.OnPageFinished(this, url);
        }

        /// <summary>The user taps a link on the page shown.</summary>
        internal void Tap(string url)
        {
            if (!_client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url)))
                LoadUrl(url);
        }

        internal void AskPermission(params string[] resources) => _chrome.OnPermissionRequest(new PermissionRequest(resources));
    }
}
