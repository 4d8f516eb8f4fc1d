/*
 * Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose native runtime can't
 * run here. No page is rendered: Navigate fetches the URL over HTTP and shows the page's title and
 * URL in the control. A run acts as the page through standard input, one line at a time: a line of
 * JSON is a web message from the page, "open URL [width height left top]" is the page's
 * window.open and "close" is window.close in the newest popup. What the host posts to the page is
 * written to standard output, one line each. Only the members that the program calls exist.
 */
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _page = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public WebView2() => Controls.Add(_page);

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set { BackColor = value; _page.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void Show(string text) => _page.Text = text;

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Closed();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> Live = new();
        private static readonly HttpClient Http = new();
        private static Thread? _input;
        private readonly WebView2 _host;

        internal CoreWebView2(WebView2 host)
        {
            _host = host;
            lock (Live)
            {
                Live.Add(this);
                // The first view gets what standard input says, as the main window's page.
                if (_input != null) return;
                _input = new Thread(ReadInput) { IsBackground = true };
                _input.Start();
            }
        }

        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? WindowCloseRequested;

        public async void Navigate(string uri)
        {
            Source = uri;
            try
            {
                var html = await Http.GetStringAsync(uri);
                var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri;
                _host.Show(DocumentTitle + "\n" + uri);
            }
            catch (HttpRequestException ex) { _host.Show(ex.Message + "\n" + uri); }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Live) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }
        }

        /// <summary>What the page does, as one line of standard input; handled on the UI thread.</summary>
        public void Receive(string line) => _host.BeginInvoke(new Action(() =>
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (words[0] == "open" && words.Length > 1)
            {
                var numbers = words.Skip(2).Select(w => uint.TryParse(w, out var n) ? n : 0).ToArray();
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(words[1], new CoreWebView2WindowFeatures(numbers)));
            }
            else if (words[0] == "close")
            {
                CoreWebView2? popup;
                lock (Live) popup = Live.LastOrDefault(v => v != this);
                popup?.WindowCloseRequested?.Invoke(popup, EventArgs.Empty);
            }
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line.Trim()));
        }));

        internal void Closed()
        {
            lock (Live) Live.Remove(this);
        }

        private static void ReadInput()
        {
            for (string? line; (line = Console.In.ReadLine()) != null;)
            {
                CoreWebView2? first;
                lock (Live) first = Live.FirstOrDefault();
                first?.Receive(line);
            }
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2WindowFeatures
    {
        internal CoreWebView2WindowFeatures(uint[] numbers)
        {
            HasSize = numbers.Length >= 2;
            HasPosition = numbers.Length >= 4;
            Width = HasSize ? numbers[0] : 0;
            Height = HasSize ? numbers[1] : 0;
            Left = HasPosition ? numbers[2] : 0;
            Top = HasPosition ? numbers[3] : 0;
        }

        public bool HasSize { get; }
        public bool HasPosition { get; }
        public uint Width { get; }
        public uint Height { get; }
        public uint Left { get; }
        public uint Top { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, CoreWebView2WindowFeatures features)
        {
            Uri = uri;
            WindowFeatures = features;
        }

        public string Uri { get; }
        public CoreWebView2WindowFeatures WindowFeatures { get; }
        public bool Handled { get; set; }
    }
}
