/*
 * Runs ProductWindow end to end against LocalShop, which the class fixture builds once and shares
 * among these tests. The command-line cases start ProductWindow.exe under mono, feed it one line
 * on stdin and read back its exit code and stdout. The window cases build the form on one shared
 * STA thread and drive it through Invoke, reaching private fields and the protected OnMouseClick
 * by reflection. Until polls every 100 ms for up to 30 s, and Open waits up to 60 s for Shown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ProductWindowTests : IClassFixture<LocalShop>
{
    private static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductWindow.exe"), Script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extract.js");
    private readonly LocalShop shop;

    public ProductWindowTests(LocalShop shop) { this.shop = shop; }

    [Fact]
    public void SafeTakesOnlyPlainHttpsShopAddresses()
    {
        // A single address is accepted, while the refused list covers a missing scheme, http,
        // userinfo, a non-default port, an overlong address, single-label and special-use hosts,
        // and IP literals including IPv4-mapped IPv6.
        Assert.True(ProductWindow.Safe("https://shop.example/item/1?color=red"));
        foreach (string refused in new[] { "shop.example/item", "http://shop.example/", "https://user@shop.example/", "https://shop.example:8443/",
            "https://shop.example/" + new string('a', 4000), "https://shop/", "https://a.localhost/", "https://printer.local/", "https://api.internal/",
            "https://127.0.0.1/", "https://[::ffff:127.0.0.1]/" })
            Assert.False(ProductWindow.Safe(refused), refused);
    }

    [Fact]
    public void StartRefusesBadLinesAndUnsafeAddresses()
    {
        Assert.Equal(1, Run("", "not json").Key);
        // A url without a profile still gives 1; exit code 2 only appears for a complete line
        // whose address is refused.
        Assert.Equal(1, Run("", "{\"url\":\"https://shop.example/\"}").Key);
        Assert.Equal(2, Run("", "{\"url\":\"http://shop.example/\",\"profile\":\"p\"}").Key);
    }

    [Fact]
    public void SelfCheckNamesTheBrowserAndLooksForExtractScript()
    {
        KeyValuePair<int, string> found = Run("--self-check", "");
        Assert.Equal(0, found.Key);
        Assert.Matches(@"^WebView2 runtime: \d+\.\d+\.\d+\.\d+\s*$", found.Value);
        // With extract.js moved away the self-check must exit with 3; finally restores the file so
        // later tests still find it.
        File.Move(Script, Script + ".off");
        try { Assert.Equal(3, Run("--self-check", "").Key); } finally { File.Move(Script + ".off", Script); }
    }

    [Fact]
    public void BrowsingKeepsToSafeAddresses()
    {
        // The fixed link covers the top-left 200×200, so the click at (50,50) lands on it. Its
        // http target must be refused, leaving Source at /a and capture enabled after the
        // two-second wait.
        shop.Add("/a", "<a href='http://plain.example/' style='position:fixed;left:0;top:0;width:200px;height:200px'>평문 링크</a>");
        shop.Add("/b", "<title>B</title>");
        ProductWindow window = Open("https://shop.example/a");
        TextBox address = Field<TextBox>(window, "address");
        Button capture = Field<Button>(window, "capture");
        WebView2 view = Field<WebView2>(window, "view");
        Until(window, () => capture.Enabled);
        window.Invoke(new Action(() => Click(view, 50, 50)));
        Thread.Sleep(2000);
        Assert.Equal("https://shop.example/a", window.Invoke(new Func<string>(() => view.Source.AbsoluteUri)));
        Assert.True((bool)window.Invoke(new Func<bool>(() => capture.Enabled)));

        // Index 1 is used to go to the typed address and index 0 to go back, so reordering the
        // panel's buttons breaks this test.
        Button[] buttons = window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToArray();
        window.Invoke(new Action(() => { address.Text = "http://shop.example/b"; buttons[1].PerformClick(); }));
        Assert.Equal("일반 HTTPS 상품페이지 주소를 입력해 주세요.", window.Invoke(new Func<string>(() => Field<Label>(window, "status").Text)));
        // The expected address is lowercase, so the typed host must come back normalised.
        window.Invoke(new Action(() => { address.Text = "https://SHOP.example/b"; buttons[1].PerformClick(); }));
        Until(window, () => address.Text == "https://shop.example/b" && capture.Enabled);
        window.Invoke(new Action(buttons[0].PerformClick));
        Until(window, () => address.Text == "https://shop.example/a");
        window.Invoke(new Action(window.Close));
    }

    [Fact]
    public void CapturePrintsTheUnfoldedProductWithItsImages()
    {
        byte[] png = Picture(ImageFormat.Png), jpeg = Picture(ImageFormat.Jpeg);
        shop.Add("/shirt.png", "image/png", png);
        shop.Add("/shirt.jpg", "image/jpeg", jpeg);
        shop.Add("/shirt.gif", "image/gif", Picture(ImageFormat.Gif));
        // The details element starts folded, and its 100px summary takes the click at (20,20). The
        // text inside must then appear in the output. The GIF is served but missing from the
        // expected images, which keep jpg and png in page order.
        shop.Add("/shirt", "<title>린넨 셔츠</title><details><summary style='height:100px'>상세정보</summary>소재: 린넨 100%</details><img src='shirt.gif'><img src='shirt.jpg'><img src='shirt.png'>");
        ProductWindow window = Open("https://shop.example/shirt");
        Button capture = Field<Button>(window, "capture");
        Until(window, () => capture.Enabled);
        window.Invoke(new Action(() => Click(Field<WebView2>(window, "view"), 20, 20)));
        Thread.Sleep(1000);
        StringWriter output = new StringWriter();
        // Capture prints its JSON to this process's stdout and then closes the window, which the
        // loop below waits up to 30 s for.
        Console.SetOut(output);
        window.Invoke(new Action(capture.PerformClick));
        for (int i = 0; i < 300 && !window.IsDisposed; i++) Thread.Sleep(100);
        Assert.True(window.IsDisposed);
        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.ToString());
        Assert.Equal("린넨 셔츠", result["title"]);
        Assert.Contains("소재: 린넨 100%", (string)result["text"]);
        var images = ((ArrayList)result["images"]).Cast<Dictionary<string, object>>().Select(image => image["url"] + " " + image["data"]);
        Assert.Equal(new List<string> { "https://shop.example/shirt.jpg data:image/jpeg;base64," + Convert.ToBase64String(jpeg), "https://shop.example/shirt.png data:image/png;base64," + Convert.ToBase64String(png) }, images.ToList());
        Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", (string)result["screenshot"]);
    }

    private static KeyValuePair<int, string> Run(string arguments, string line)
    {
        var info = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process program = Process.Start(info))
        {
            // Closing stdin gives the program end of input after its one line.
            program.StandardInput.WriteLine(line); program.StandardInput.Close();
            // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
            // child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return new KeyValuePair<int, string>(program.ExitCode, output);
        }
    }

    /// <summary>
    /// Mono's WinForms hands every await back to the first thread that ran a message loop, so all
    /// windows run on this one thread, one after another.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    /// <summary>
    /// The thread runs jobs one at a time and Application.Run blocks until its window closes, so
    /// every window test must close its window or the next Open times out.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var jobs = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    private static ProductWindow Open(string url)
    {
        ProductWindow window = null;
        var shown = new ManualResetEventSlim();
        // Each window gets a new profile folder under the temp path.
        UiThread.Add(() => { window = new ProductWindow(url, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))); window.Shown += delegate { shown.Set(); }; Application.Run(window); });
        Assert.True(shown.Wait(60000));
        return window;
    }

    /// <summary>
    /// Reads private instance fields by name, so renaming one in ProductWindow breaks these tests.
    /// </summary>
    private static T Field<T>(ProductWindow window, string name) { return (T)typeof(ProductWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }

    private static void Until(ProductWindow window, Func<bool> condition)
    {
        // 300 × 100 ms gives 30 s; the final assert checks once more so that a timeout fails the
        // test.
        for (int i = 0; i < 300 && !(bool)window.Invoke(condition); i++) Thread.Sleep(100);
        Assert.True((bool)window.Invoke(condition));
    }

    private static void Click(WebView2 view, int x, int y)
    {
        // Invoking through Control's MethodInfo still dispatches to WebView2's override, which
        // forwards left clicks to the page.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
    }

    private static byte[] Picture(ImageFormat format)
    {
        // A 4×3 bitmap is encoded in the given format; these exact bytes are served and later
        // compared as base64.
        using (Bitmap bitmap = new Bitmap(4, 3))
        using (MemoryStream stream = new MemoryStream())
        {
            bitmap.Save(stream, format);
            return stream.ToArray();
        }
    }
}
