/*
 * Stand-in for Microsoft's WebView2, whose runtime runs on Windows alone: only what ProductWindow.cs
 * uses. Debian's chromium browses, headless, driven by PuppeteerSharp; events reach the form on the
 * UI thread. The control shows the page's latest screenshot and hands clicks and the wheel on to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2Environment
    {
        internal IBrowser Browser;

        private const string Chromium = "/usr/bin/chromium";

        // From "Chromium 156.0.8078.149 built on …"; throws where there is no Chromium.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options)
        {
            // browserExecutableFolder and options are ignored here and the version always comes
            // from /usr/bin/chromium, while WebView2 reads a fixed-version runtime from the folder
            // when one is given.
            var info = new ProcessStartInfo(Chromium, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process chromium = Process.Start(info)) return chromium.StandardOutput.ReadToEnd().Split(' ')[1];
        }

        /// <summary>
        /// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS joins Chromium's command line as it stands. Without the
        /// back-forward cache, going back loads the page again.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // browserExecutableFolder is ignored here too, while WebView2 starts the runtime in
            // that folder when one is given.
            string extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            var options = new LaunchOptions { ExecutablePath = Chromium, UserDataDir = userDataFolder, Args = new[] { "--no-sandbox", "--disable-features=BackForwardCache", extra } };
            return new CoreWebView2Environment { Browser = await Puppeteer.LaunchAsync(options) };
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public class CoreWebView2ControllerOptions { public bool IsInPrivateModeEnabled { get; set; } }

    /// <summary>
    /// These values are only stored and change nothing in the page, while in WebView2 they turn web
    /// messages, host objects, DevTools, password saving and autofill on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        internal readonly IPage Page;
        internal bool CanGoBack;
        private readonly Control view;
        private readonly SynchronizationContext ui = SynchronizationContext.Current;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>Declared only: headless Chromium never asks for a permission.</summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// page intercepts its requests; other requests go on at once, while each main-frame document
        /// request, redirects included, waits for NavigationStarting on the UI thread.
        /// </summary>
        internal CoreWebView2(IPage page, Control control)
        {
            Page = page; view = control;
            page.Request += (sender, e) =>
            {
                if (!MainDocument(e.Request)) { e.Request.ContinueAsync(); return; }
                Post(() =>
                {
                    var args = new CoreWebView2NavigationStartingEventArgs { Uri = e.Request.Url };
                    NavigationStarting?.Invoke(this, args);
                    return args.Cancel ? e.Request.AbortAsync(RequestAbortErrorCode.Aborted) : e.Request.ContinueAsync();
                });
            };
            page.RequestFailed += (sender, e) => { if (MainDocument(e.Request)) Post(() => CompletedAsync(false)); };
            page.Load += delegate { Post(() => CompletedAsync(!page.Url.StartsWith("chrome-error:"))); };
            page.Response += (sender, e) => Post(() => Raise(WebResourceResponseReceived, new CoreWebView2WebResourceResponseReceivedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = e.Response.Url }, Response = new CoreWebView2WebResourceResponseView { Response = e.Response } }));
            // A new window is announced by its opener; the popup itself is closed at once.
            page.Popup += (sender, e) => Post(() => e.PopupPage.CloseAsync());
            page.Client.MessageReceived += (sender, e) =>
            {
                if (e.MessageID == "Page.windowOpen") Post(() => Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = e.MessageData.GetProperty("url").GetString(), IsUserInitiated = e.MessageData.GetProperty("userGesture").GetBoolean() }));
                if (e.MessageID != "Browser.downloadWillBegin") return;
                var args = new CoreWebView2DownloadStartingEventArgs();
                string guid = e.MessageData.GetProperty("guid").GetString();
                Post(() => { Raise(DownloadStarting, args); return args.Cancel ? page.Client.SendAsync("Browser.cancelDownload", new Dictionary<string, string> { { "guid", guid } }) : Task.CompletedTask; });
            };
        }

        private bool MainDocument(IRequest request) { return request.IsNavigationRequest && request.Frame == Page.MainFrame; }

        private Task Raise<T>(EventHandler<T> handler, T args) { handler?.Invoke(this, args); return Task.CompletedTask; }

        // Runs work on the UI thread; a failure, such as a page closed meanwhile, is dropped.
        private void Post(Func<Task> work) { ui.Post(async state => { try { await work(); } catch { } }, null); }

        private async Task CompletedAsync(bool success)
        {
            JsonElement? history = await Page.Client.SendAsync("Page.getNavigationHistory");
            CanGoBack = history.Value.GetProperty("currentIndex").GetInt32() > 0;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
            await ShowAsync();
        }

        // Asked of Chromium directly: PuppeteerSharp's screenshot hangs when the page navigates meanwhile.
        private async Task<byte[]> ScreenshotAsync()
        {
            JsonElement? screenshot = await Page.Client.SendAsync("Page.captureScreenshot");
            return Convert.FromBase64String(screenshot.Value.GetProperty("data").GetString());
        }

        private async Task ShowAsync()
        {
            Image old = view.BackgroundImage;
            view.BackgroundImage = Image.FromStream(new MemoryStream(await ScreenshotAsync()));
            old?.Dispose();
        }

        internal void Input(Func<IPage, Task> input) { Post(async () => { await input(Page); await ShowAsync(); }); }

        public void Navigate(string uri) { Post(() => Page.GoToAsync(uri)); }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] png = await ScreenshotAsync();
            await imageStream.WriteAsync(png, 0, png.Length);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel { get; set; } }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; }

    /// <summary>
    /// Handled is never read, because the popup is closed whatever a handler sets, while WebView2
    /// opens its own window for a request that is left unhandled.
    /// </summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated; public bool Handled { get; set; } }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request; public CoreWebView2WebResourceResponseView Response; }

    public class CoreWebView2WebResourceRequest { public string Uri; }

    public class CoreWebView2WebResourceResponseView
    {
        internal IResponse Response;
        public int StatusCode { get { return (int)Response.Status; } }
        public CoreWebView2HttpResponseHeaders Headers { get { return new CoreWebView2HttpResponseHeaders { Response = Response }; } }

        /// <summary>
        /// The body, or null where there is none, as for a redirect.
        /// </summary>
        public async Task<Stream> GetContentAsync()
        {
            try { return new MemoryStream(await Response.BufferAsync()); } catch { return null; }
        }
    }

    public class CoreWebView2HttpResponseHeaders
    {
        internal IResponse Response;

        /// <summary>
        /// Names are matched without regard to case; a missing header gives null.
        /// </summary>
        public string GetHeader(string name) { return Response.Headers.FirstOrDefault(header => header.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get { return new Uri(CoreWebView2.Page.Url); } }
        public bool CanGoBack { get { return CoreWebView2.CanGoBack; } }

        public void GoBack() { CoreWebView2.Input(page => page.GoBackAsync()); }

        /// <summary>
        /// Opens the page, incognito when in-private. With the cache off, every load's images arrive as
        /// responses.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            IBrowserContext context = controllerOptions.IsInPrivateModeEnabled ? await environment.Browser.CreateBrowserContextAsync() : environment.Browser.DefaultContext;
            IPage page = await context.NewPageAsync();
            await page.SetViewportAsync(new ViewPortOptions { Width = Width, Height = Height });
            await page.Client.SendAsync("Browser.setDownloadBehavior", new Dictionary<string, object> { { "behavior", "allowAndName" }, { "downloadPath", Path.GetTempPath() }, { "eventsEnabled", true } });
            await page.SetRequestInterceptionAsync(true);
            await page.SetCacheEnabledAsync(false);
            CoreWebView2 = new CoreWebView2(page, this);
        }

        /// <summary>
        /// The result of the script as JSON text, "null" where it has none.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string script)
        {
            JsonElement value = await CoreWebView2.Page.EvaluateExpressionAsync<JsonElement>(script);
            return value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && CoreWebView2 != null) CoreWebView2.Input(page => page.Mouse.ClickAsync(e.X, e.Y));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (CoreWebView2 != null) CoreWebView2.Input(async page => { await page.Mouse.MoveAsync(e.X, e.Y); await page.Mouse.WheelAsync(0, -e.Delta); });
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) CoreWebView2.Input(page => page.SetViewportAsync(new ViewPortOptions { Width = Width, Height = Height }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null && !CoreWebView2.Page.Browser.Process.HasExited) CoreWebView2.Page.Browser.Process.Kill();
            base.Dispose(disposing);
        }
    }
}
