/*
 * Runs a private WebView2 window that opens a start URL read as one JSON line from standard input,
 * then prints one JSON object to standard output when the user captures a product. While pages
 * load, RememberImage copies small JPEG, PNG and WebP responses into an in-memory cache of data
 * URLs. An accepted NavigationStarting empties that cache and bumps navigationVersion.
 * CaptureAsync runs extract.js in the page, keeps at most twelve cached images the script lists,
 * adds a PNG screenshot, writes the result and closes the window, which ends Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class ProductWindow : Form
{
    private readonly WebView2 view = new WebView2();
    private readonly TextBox address = new TextBox();
    private readonly Button capture = new Button();
    private readonly Label status = new Label();
    private readonly string startUrl;
    private readonly string profile;
    /// <summary>
    /// Raised well above the serializer's default length so output carrying base64 images and a
    /// screenshot of up to 6,000,000 bytes can still be serialized.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 24000000 };
    private bool ready;
    private bool capturing;
    /// <summary>
    /// Maps a request URI to its data URL; the first copy of a URI wins.
    /// </summary>
    private readonly Dictionary<string, string> imageCache = new Dictionary<string, string>();
    /// <summary>
    /// Raw bytes held in imageCache, capped at 6,000,000 across all entries.
    /// </summary>
    private int imageBytes = 0;
    /// <summary>
    /// A read that started under an older value is dropped instead of being cached for the new
    /// page.
    /// </summary>
    private int navigationVersion = 0;
    /// <summary>
    /// Number of image bodies being read at once, limited to four.
    /// </summary>
    private int pendingImages = 0;

    /// <summary>
    /// The version is taken before any await so a navigation during the read can be detected
    /// afterwards.
    /// </summary>
    async void RememberImage(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        int version = navigationVersion;
        // The limits are checked before the increment, so these early returns need no matching
        // decrement.
        if (pendingImages >= 4 || imageCache.Count >= 48 || imageBytes >= 6000000 || !Safe(e.Request.Uri)) return;
        // From here every exit, including the returns inside try, passes through finally and
        // undoes this.
        pendingImages++;
        try
        {
            if (e.Response.StatusCode != 200) return;
            string type = e.Response.Headers.GetHeader("Content-Type");
            // Keeps only the media type, lower-cased, so "image/PNG; charset=x" becomes
            // "image/png".
            string mime = type.Split(';')[0].Trim().ToLowerInvariant();
            if (mime != "image/jpeg" && mime != "image/png" && mime != "image/webp") return;
            using (Stream input = await e.Response.GetContentAsync())
            using (MemoryStream output = new MemoryStream())
            {
                if (input == null) return;
                byte[] buffer = new byte[65536]; int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // A body over 2,000,000 bytes is abandoned. After 30 full 65,536-byte reads,
                    // output holds 1,966,080 bytes, and a 31st full read would reach 2,031,616, so
                    // the image is dropped.
                    if (output.Length + count > 2000000) return;
                    output.Write(buffer, 0, count);
                }
                // The checks are repeated after the awaits because the form may be closed, the
                // page may have changed, or other reads may have used up the budget.
                if (!IsDisposed && version == navigationVersion && imageBytes + output.Length <= 6000000 && !imageCache.ContainsKey(e.Request.Uri))
                {
                    imageCache[e.Request.Uri] = "data:" + mime + ";base64," + Convert.ToBase64String(output.ToArray());
                    // The cast cannot overflow, because each entry is at most 2,000,000 bytes and
                    // the total at most 6,000,000.
                    imageBytes += (int)output.Length;
                }
            }
        }
        catch { }
        finally { pendingImages--; }
    }

    /// <summary>
    /// folder becomes the WebView2 user data folder. Browser setup waits for Shown, when the window
    /// exists.
    /// </summary>
    public ProductWindow(string url, string folder)
    {
        startUrl = url; profile = folder;
        Text = "Atelier · 상품페이지"; Width = 1200; Height = 860;
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6), WrapContents = false };
        Button back = new Button { Text = "뒤로", Width = 60 };
        Button go = new Button { Text = "열기", Width = 60 };
        // Capture stays disabled until NavigationCompleted reports a successful load.
        address.Width = 650; address.Text = url; capture.Text = "이 상품 가져오기"; capture.Width = 160; capture.Enabled = false;
        // ready is false until CoreWebView2 exists, so early clicks do nothing.
        back.Click += delegate { if (ready && view.CanGoBack) view.GoBack(); };
        go.Click += delegate { Navigate(); };
        address.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Navigate(); } };
        capture.Click += async delegate(object sender, EventArgs e) { await CaptureAsync(); };
        top.Controls.AddRange(new Control[] { back, address, go, capture });
        status.Dock = DockStyle.Bottom; status.Height = 34; status.Text = "필요한 상세정보를 펼친 뒤 ‘이 상품 가져오기’를 누르세요. 현재 화면도 함께 가져옵니다.";
        view.Dock = DockStyle.Fill; Controls.Add(view); Controls.Add(top); Controls.Add(status);
        Shown += async delegate { await InitializeAsync(); };
    }

    private void Navigate() { if (ready && Safe(address.Text)) view.CoreWebView2.Navigate(address.Text); else status.Text = "일반 HTTPS 상품페이지 주소를 입력해 주세요."; }
    public static bool Safe(string value)
    {
        Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo) || uri.Port != 443 || value.Length > 4000) return false;
        string host = uri.DnsSafeHost.ToLowerInvariant();
        // DnsSafeHost drops IPv6 brackets, so TryParse also rejects IPv6 literals.
        IPAddress ip; return host.Contains(".") && host != "localhost" && !host.EndsWith(".localhost") && !host.EndsWith(".local") && !host.EndsWith(".internal") && !IPAddress.TryParse(host, out ip);
    }

    /// <summary>
    /// Exit codes: 0 after the window closes or a passed self-check, 3 if extract.js is missing, 2
    /// for a rejected URL, and 1 for any exception such as bad JSON or a missing key.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // UTF-8 without a byte order mark keeps the JSON on standard output free of a leading
            // BOM.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 1 && args[0] == "--self-check")
            {
                Console.WriteLine("WebView2 runtime: " + CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
                return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extract.js")) ? 0 : 3;
            }
            var serializer = new JavaScriptSerializer();
            // Expects an object with string keys "url" and "profile". A missing key throws and
            // ends with exit code 1.
            Dictionary<string, string> input = serializer.Deserialize<Dictionary<string, string>>(Console.ReadLine());
            if (!Safe(input["url"])) return 2;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the window closes and returns 0 whether or not anything was printed.
            Application.Run(new ProductWindow(input["url"], input["profile"]));
            return 0;
        }
        catch { return 1; }
    }

    private async Task InitializeAsync()
    {
        try
        {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile);
            CoreWebView2ControllerOptions options = env.CreateCoreWebView2ControllerOptions();
            // In-private mode keeps cookies and history from being persisted in the profile
            // folder.
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(env, options);
            view.CoreWebView2.Settings.IsWebMessageEnabled = false;
            view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            view.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            view.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            view.CoreWebView2.WebResourceResponseReceived += RememberImage;
            // Also fires for redirects. Each accepted start disables capture and clears images from
            // the page being left; a refused one, which still completes unsuccessfully, keeps them.
            view.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !Safe(e.Uri); if (e.Cancel) return; capture.Enabled = false; navigationVersion++; imageCache.Clear(); imageBytes = 0; };
            view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) { capture.Enabled |= e.IsSuccess; address.Text = view.Source.AbsoluteUri; };
            // No new window ever opens. A user-initiated, accepted target loads in this view
            // instead.
            view.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (e.IsUserInitiated && Safe(e.Uri)) view.CoreWebView2.Navigate(e.Uri); };
            // Set only after all handlers are attached, so navigation never runs unfiltered.
            ready = true;
            view.CoreWebView2.Navigate(startUrl);
        }
        catch { status.Text = "상품 브라우저를 시작하지 못했습니다. Microsoft Edge WebView2 Runtime 설치 상태를 확인하세요."; }
    }

    private async Task CaptureAsync()
    {
        // capturing blocks a second click while a capture is in progress.
        if (!ready || capturing || !Safe(view.Source.AbsoluteUri)) return;
        capturing = true; capture.Enabled = false; status.Text = "펼쳐진 상품정보와 현재 화면을 가져오는 중…";
        try
        {
            string sourceUrl = view.Source.AbsoluteUri;
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extract.js"));
            // The result comes back as JSON text, so the script must evaluate to an object with an
            // "imageUrls" array.
            string raw = await view.ExecuteScriptAsync(script);
            var result = json.Deserialize<Dictionary<string, object>>(raw);
            // Throwing when the page changed during the script sends control to the catch, which
            // restores the button.
            if (result == null || sourceUrl != view.Source.AbsoluteUri) throw new Exception();
            var selectedImages = new List<object>();
            // Follows the script's order and takes only URLs already cached, stopping at twelve.
            foreach (object item in (System.Collections.IEnumerable)result["imageUrls"])
            {
                string url = item as string; string data;
                if (url != null && imageCache.TryGetValue(url, out data)) selectedImages.Add(new Dictionary<string, string>{{"url", url}, {"data", data}});
                if (selectedImages.Count >= 12) break;
            }
            result["images"] = selectedImages;
            using (MemoryStream output = new MemoryStream())
            {
                await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
                if (output.Length > 6000000 || sourceUrl != view.Source.AbsoluteUri) throw new Exception();
                result["screenshot"] = "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
            }
            // Closing the form ends Application.Run, so exactly one JSON line is printed per run.
            Console.WriteLine(json.Serialize(result)); Console.Out.Flush(); Close();
        }
        catch { status.Text = "가져오지 못했습니다. 상세정보를 펼친 뒤 다시 눌러 주세요."; capturing = false; capture.Enabled = true; }
    }
}
