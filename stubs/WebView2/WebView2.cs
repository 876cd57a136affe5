// Stand-in für das Steuerelement WebView2 (Microsoft.Web.WebView2), dessen Edge-Laufzeit es
// nur unter Windows gibt; nur die Teile, die Hauptfenster nutzt. Es zeichnet nichts.
// Jede Zeile auf der Standardeingabe ist, was die Seite tut: eine Zeile mit "{" am Anfang
// ist eine Nachricht der Seite, jede andere eine Navigation zu dieser Adresse. Ausgegeben
// werden die Antworten auf Adressen und die Skripte, die das Programm in der Seite ausführt.
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Unlike the real control, whose task finishes only once the browser runtime is ready, this
    /// stub returns an already completed task and then feeds each line of standard input to the
    /// page on the UI thread.
    /// </summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri Source { set => CoreWebView2.Navigate(value.ToString()); }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment umgebung)
        {
            CoreWebView2 = new CoreWebView2(umgebung);
            new Thread(() =>
            {
                string? zeile;
                while ((zeile = Console.ReadLine()) is not null)
                {
                    string z = zeile.Trim();
                    BeginInvoke(() => CoreWebView2.Seite(z));
                }
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The user data folder argument is ignored here, whereas the real method keeps the browser
        /// profile in it.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(
            Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public record CoreWebView2WebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers);

    public record CoreWebView2WebResourceRequest(string Uri);

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string nachricht) : EventArgs
    {
        public string TryGetWebMessageAsString() => nachricht;
    }

    public class CoreWebView2(CoreWebView2Environment umgebung)
    {
        readonly List<Regex> filter = new();

        public CoreWebView2Environment Environment => umgebung;
        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting, FrameNavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext kontext)
            => filter.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        /// <summary>
        /// The real method runs the script in the page and gives its result as JSON; this stub only
        /// prints the script and always gives the string null.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string skript)
        {
            Console.WriteLine("js: " + skript);
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) { Console.WriteLine("abgebrochen: " + uri); return; }
            if (!filter.Any(f => f.IsMatch(uri))) return;
            var anfrage = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, anfrage);
            if (anfrage.Response is not { } r) return;
            var inhalt = new MemoryStream();
            using (r.Content) r.Content?.CopyTo(inhalt);
            Console.WriteLine($"{uri} {r.StatusCode} {r.ReasonPhrase} | {r.Headers.Replace("\n", " | ")} | {inhalt.Length} Bytes");
        }

        // Was die Seite tut: eine Nachricht schicken oder zu einer Adresse gehen.
        internal void Seite(string zeile)
        {
            if (zeile.StartsWith("{")) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(zeile));
            else if (zeile != "") Navigate(zeile);
        }
    }
}
