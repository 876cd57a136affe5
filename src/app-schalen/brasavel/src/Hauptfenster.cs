/*
 * Hosts a web interface in a WebView2 control filling a resizable window whose standard frame is
 * removed. Pages come from embedded resources and a local music folder, served under the app's own
 * origin. Navigation outside that origin is cancelled, and some https targets are handed to the
 * shell. The page sends JSON messages whose "a" field selects window actions, music import,
 * license and update flows. Results go back through optional window functions called with Js.
 * Dragging and edge resizing are started from the page by simulating clicks on the title bar or
 * border.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrasaVel;

sealed class Hauptfenster : Form
{
    /// <summary>
    /// The navigation guards compare against this prefix, but the resource filter uses its own
    /// literal, so both have to change together.
    /// </summary>
    const string Adresse = "https://brasavel.app/";

    readonly WebView2 web = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Sequential layout mirrors the rectangle at LParam in WM_NCCALCSIZE: left, top, right, bottom
    /// in the order l, o, r, u.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Rechteck { public int l, o, r, u; }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int befehl);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref Raender r);

    const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2, WM_SIZE = 0x0005;

    /// <summary>
    /// Field order l, r, o, u gives the left, right, top and bottom margins that
    /// DwmExtendFrameIntoClientArea expects.
    /// </summary>
    struct Raender { public int l, r, o, u; }

    /// <summary>
    /// Maps resource names with backslashes turned into slashes to their real manifest names,
    /// ignoring case, so "ui/..." lookups find them.
    /// </summary>
    readonly Dictionary<string, string> dateien = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by an update check that found a new version; UpdateLaden reuses it.
    /// </summary>
    Aktualisierung.Plan? updatePlan;
    readonly Lizenz lizenz = new();
    bool zuErlaubt;

    public Hauptfenster()
    {
        Text = "LANVEDOR Kräuterwald";
        // If extraction fails, the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(31, 58, 42);
        web.DefaultBackgroundColor = Color.FromArgb(14, 26, 18);
        FormBorderStyle = FormBorderStyle.Sizable;

        var ar = Screen.PrimaryScreen!.WorkingArea;
        // For a 1920×1040 working area the minimum is 1100×680, then b = max(1100, 1689) = 1689
        // and h = max(680, 915) = 915, centred at X offset 115.
        MinimumSize = new Size(Math.Min(ar.Width, 1100), Math.Min(ar.Height, 680));
        int b = Math.Max(MinimumSize.Width, ar.Width * 88 / 100);
        int h = Math.Max(MinimumSize.Height, ar.Height * 88 / 100);
        // Manual placement makes these Bounds take effect; they become the size the window returns
        // to when it leaves the maximized state.
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(ar.X + (ar.Width - b) / 2, ar.Y + (ar.Height - h) / 2, b, h);
        WindowState = FormWindowState.Maximized;
        Controls.Add(web);

        // Resources are indexed once, before Load starts the WebView, so Datei can look them up.
        foreach (var n in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames())
            dateien[n.Replace('\\', '/')] = n;

        Load += async (_, _) => await WebStarten();
    }

    async Task WebStarten()
    {
        // The browser profile is kept under Start.DatenOrdner.
        var umgebung = await CoreWebView2Environment.CreateAsync(userDataFolder:
            Start.DatenOrdner  + "\\WebView2");
        await web.EnsureCoreWebView2Async(umgebung);

        var w = web.CoreWebView2;
        w.Settings.AreDefaultContextMenusEnabled = false;
        w.Settings.IsStatusBarEnabled = false;
        w.Settings.AreDevToolsEnabled = false;
        // Popups never open a WebView window; https targets go to the default browser, and
        // anything else is dropped.
        w.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); };
        w.NavigationStarting += (_, e) =>
        {
            // Top-level navigation stays on the own origin or about: pages; other https targets
            // open externally instead.
            if (!e.Uri.StartsWith(Adresse) && !e.Uri.StartsWith("about:"))
            { e.Cancel = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); }
        };
        w.FrameNavigationStarting += (_, e) =>
        {
            // Frames to foreign addresses are cancelled without being opened elsewhere.
            if (!e.Uri.StartsWith(Adresse) && !e.Uri.StartsWith("about:")) e.Cancel = true;
        };

        // Every request to the origin is intercepted and answered by Datei, so the site is not
        // fetched from the network.
        w.AddWebResourceRequestedFilter("https://brasavel.app/*", CoreWebView2WebResourceContext.All);
        w.WebResourceRequested += Datei;
        w.WebMessageReceived += Nachricht;
        w.DownloadStarting += (_, e) => e.Cancel = true;

        // The source is set only after all handlers are attached, so the very first request
        // already goes through Datei.
        web.Source = new Uri(Adresse);
    }

    static string Typ(string pfad)
    {
        // Maps the file extension to a Content-Type; unknown extensions fall back to octet-stream.
        return Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            ".json" => "application/json",
            ".txt" => "text/plain; charset=utf-8",
            ".glb" => "model/gltf-binary",
            ".gltf" => "model/gltf+json",
            ".bin" => "application/octet-stream",
            ".wasm" => "application/wasm",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" or ".oga" or ".opus" => "audio/ogg",
            ".m4a" or ".aac" => "audio/mp4",
            ".flac" => "audio/flac",
            ".webm" => "audio/webm",
            _ => "application/octet-stream"
        };
    }

    void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var umgebung = web.CoreWebView2.Environment;
        // The URL path is stripped of its leading slash and percent-decoded; for example
        // "/css/a%20b.css" becomes "css/a b.css". It is then looked up as "ui/css/a b.css".
        string pfad = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        if (pfad == "") pfad = "index.html";

        if (pfad.StartsWith("eigene-musik/"))
        {
            // Only the last path segment is used, so the file is always looked up directly in
            // MusikOrdner.
            string name = Path.GetFileName(pfad);
            string lokal = Path.Combine(Start.MusikOrdner, name);
            if (name != "" && File.Exists(lokal))
            {
                // The sharing flags let other handles write to or delete the file while this
                // stream serves it. no-store makes every load read the file anew.
                var datei = new FileStream(lokal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                e.Response = umgebung.CreateWebResourceResponse(datei, 200, "OK",
                    "Content-Type: " + Typ(name) + "\nCache-Control: no-store");
            }
            else e.Response = umgebung.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }

        // Only embedded files under "ui/" are served; anything else gets 404.
        if (!dateien.TryGetValue("ui/" + pfad, out var ressource))
        { e.Response = umgebung.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }

        // HTML, JS and CSS are never cached, and other assets may be cached for 86400 seconds. The
        // check is case-sensitive, so ".JS" counts as other.
        string cache = pfad.EndsWith(".html") || pfad.EndsWith(".js") || pfad.EndsWith(".css")
            ? "no-store" : "max-age=86400";
        e.Response = umgebung.CreateWebResourceResponse(
            System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ressource),
            200, "OK", "Content-Type: " + Typ(pfad) + "\nCache-Control: " + cache);
    }

    /// <summary>
    /// Fire-and-forget: the script result is not awaited. Before the WebView exists the call does
    /// nothing, and synchronous errors are swallowed.
    /// </summary>
    void Js(string skript)
    { try { web.CoreWebView2?.ExecuteScriptAsync(skript); } catch { } }

    // ---------- Druecken zum Ziehen / Kanten zum Skalieren ----------

    void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? o = null;
        // Invalid JSON or a non-string message leaves o null, so no case matches and the message
        // is ignored.
        try { o = JsonNode.Parse(e.TryGetWebMessageAsString()); } catch { }
        switch ((string?)o?["a"])
        {
            case "bereit": FensterMelden(); break;
            case "min": WindowState = FormWindowState.Minimized; break;
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case "zu": zuErlaubt = true; Close(); break;
            case "ziehen":
                // Releasing capture, then sending a non-client button-down with the caption hit
                // code, makes Windows run its normal window move.
                ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); break;
            case "rand":
                {
                    // ht is a hit-test code chosen by the page; a missing value or zero, or a
                    // maximized window, skips resizing.
                    int ht = (int?)o?["ht"] ?? 0;
                    if (ht > 0 && WindowState != FormWindowState.Maximized)
                    { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)ht, IntPtr.Zero); }
                    break;
                }
            case "update": _ = UpdateFragen(); break;
            case "updateLaden": _ = UpdateLaden(); break;
            // Replies at once with the stored state, then checks again and reports a second time.
            case "lizenz": LizenzMelden(lizenz.Zustand()); _ = LizenzNachpruefen(); break;
            case "lizenzAktivieren": _ = LizenzAktivieren((string?)o?["token"] ?? ""); break;
            case "lizenzEntfernen": lizenz.TokenEntfernen(); LizenzMelden(lizenz.Zustand()); break;
            case "link":
                try
                {
                    string url = (string?)o?["url"] ?? "";
                    // Only these two https prefixes are opened; other links are ignored.
                    if (url.StartsWith("https://anbieter.example/") || url.StartsWith("https://partner.example/"))
                        Oeffnen(url);
                }
                catch { }
                break;
            case "musikWaehlen": MusikWaehlen(); break;
            case "musikZuruecksetzen": MusikAufraeumen(null); break;
            case "farbe":
                // A missing value uses the default colour; an unparsable one leaves BackColor
                // unchanged.
                try { BackColor = ColorTranslator.FromHtml((string?)o?["hg"] ?? "#1f3a2a"); } catch { }
                break;
        }
    }

    /// <summary>
    /// Each extension here also has an audio type in Typ.
    /// </summary>
    static readonly string[] MusikEndungen = { ".mp3", ".wav", ".ogg", ".oga", ".m4a", ".aac", ".flac", ".opus", ".webm" };

    // Eigene Musik auswaehlen: die Windows-Datei bleibt, wo sie ist; in den
    // Kraeuterwald kommt nur eine Kopie. Ohne Konto, ohne Hochladen, auf dem
    // Geraet. Mit neuem Dateinamen liest der Browser garantiert frisch.
    void MusikWaehlen()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Eigene Musik für den Kräuterwald",
            Filter = "Musik (*.mp3;*.wav;*.ogg;*.m4a;*.aac;*.flac;*.opus)|*.mp3;*.wav;*.ogg;*.oga;*.m4a;*.aac;*.flac;*.opus;*.webm|Alle Dateien (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string endung = Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // The "All files" filter allows any file, so the extension is checked again here.
        if (!MusikEndungen.Contains(endung))
        {
            Js("window.gkwMeldung && window.gkwMeldung(" + JsonSerializer.Serialize(
                "Diese Datei ist keine Musikdatei, die der Kräuterwald abspielen kann (MP3, WAV, OGG, M4A, FLAC).") + ")");
            return;
        }
        try
        {
            Directory.CreateDirectory(Start.MusikOrdner);
            // The name is "eigene-", the local time to the second, and the extension. Two picks in
            // the same second overwrite each other because Copy overwrites.
            string ziel = "eigene-" + DateTime.Now.ToString("yyyyMMddHHmmss") + endung;
            File.Copy(dlg.FileName, Path.Combine(Start.MusikOrdner, ziel), true);
            // Cleanup runs after the copy so the new file is the one kept.
            MusikAufraeumen(ziel);
            var daten = new JsonObject
            {
                ["url"] = "https://brasavel.app/eigene-musik/" + Uri.EscapeDataString(ziel),
                ["name"] = Path.GetFileName(dlg.FileName)
            };
            // The page receives the escaped local URL plus the original file name for display.
            Js("window.gkwMusikGewaehlt && window.gkwMusikGewaehlt(" + daten.ToJsonString() + ")");
        }
        catch (Exception ex)
        {
            Js("window.gkwMeldung && window.gkwMeldung(" + JsonSerializer.Serialize(
                "Die Musik ließ sich nicht übernehmen: " + ex.Message) + ")");
        }
    }

    // Der Ordner behaelt nur die zuletzt gewaehlte Datei.
    static void MusikAufraeumen(string? behalten)
    {
        try
        {
            if (!Directory.Exists(Start.MusikOrdner)) return;
            // Names are compared ignoring case; with behalten null every file is deleted. Files
            // that cannot be deleted stay until the next cleanup.
            foreach (var datei in Directory.GetFiles(Start.MusikOrdner))
                if (!string.Equals(Path.GetFileName(datei), behalten, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(datei); } catch { /* liegt noch im Webview im Weg: naechstes Mal */ }
        }
        catch { }
    }

    // ---------- Lizenz: Anmeldung und Nachpruefung ----------

    void LizenzMelden(JsonObject zustand)
    {
        Js("window.gkwLizenz && window.gkwLizenz(" + zustand.ToJsonString() + ")");
    }

    async Task LizenzAktivieren(string token)
    {
        var (ok, meldung) = await lizenz.Aktivieren(token);
        var z = lizenz.Zustand();
        // The state gains "meldung": "ok" on success, otherwise the error text.
        z["meldung"] = ok ? "ok" : meldung;
        LizenzMelden(z);
    }

    async Task LizenzNachpruefen()
    {
        // Errors during the recheck are ignored, and the page keeps the state reported first.
        try { LizenzMelden(await lizenz.Nachpruefen()); } catch { }
    }

    // ---------- Aktualisierung ----------

    void UpdateMelden(object o)
    {
        Js("window.gkwUpdate && window.gkwUpdate(" + JsonSerializer.Serialize(o) + ")");
    }

    async Task UpdateFragen()
    {
        var (plan, fehler) = await Aktualisierung.Fragen();
        // A null plan means the check failed; an empty Url means no newer version. Only a real
        // plan is stored.
        if (plan is null) { UpdateMelden(new { zustand = "fehler", meldung = fehler }); return; }
        if (plan.Url == "") { UpdateMelden(new { zustand = "aktuell" }); return; }
        updatePlan = plan;
        UpdateMelden(new { zustand = "neu", version = plan.Version, hinweis = plan.Hinweis });
    }

    async Task UpdateLaden()
    {
        // Downloading without an earlier check runs one first; if it still yields no plan, it
        // stops, and the check has already reported why.
        if (updatePlan is null) { await UpdateFragen(); if (updatePlan is null) return; }
        var (ok, meldung) = await Aktualisierung.LadenUndStarten(updatePlan, lizenz,
            (geladen, gesamt) => BeginInvoke(() => UpdateMelden(new { zustand = "laden", geladen, gesamt })));
        if (!ok) { UpdateMelden(new { zustand = "fehler", meldung }); return; }
        UpdateMelden(new { zustand = "start" });
        // The 1200 ms pause gives the page time to show the "start" state before the window
        // closes.
        await Task.Delay(1200);
        zuErlaubt = true; Close();
    }

    void FensterMelden()
    {
        // WM_SIZE can arrive before the WebView is ready, so the call returns early then.
        if (web.CoreWebView2 is null) return;
        Js("window.gkwFenster && window.gkwFenster(" + (WindowState == FormWindowState.Maximized ? "true" : "false") + ")");
    }

    static void Oeffnen(string url)
    {
        // The shell opens the URL with its default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // Fenster nach vorn holen.
    public static void NachVorn(IntPtr h)
    {
        // A minimized window is restored; otherwise it is just shown.
        ShowWindow(h, IsIconic(h) ? 9 : 5); // SW_RESTORE bzw. SW_SHOW
        SetForegroundWindow(h);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int ecken = 2; // DWMWA_WINDOW_CORNER_PREFERENCE: runde Ecken
        DwmSetWindowAttribute(Handle, 33, ref ecken, 4);
        // A one-pixel top margin extends the DWM frame into the client area.
        var r = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref r);
    }

    protected override void WndProc(ref Message m)
    {
        // A nonzero WParam returning 0 without the base call makes the whole window client area.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // Ohne sichtbaren Rahmen: der Client ist das ganze Fenster. Maximiert
            // ragt das Fenster um den Rahmen ueber den Bildschirm hinaus, darum wird
            // der Rand hier eingezogen.
            if (IsZoomed(Handle))
            {
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                // The horizontal and vertical insets each add two system metrics, then are pulled
                // in from both sides of the proposed rectangle.
                int b = GetSystemMetrics(32) + GetSystemMetrics(92);
                int h = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += b; r.r -= b; r.o += h; r.u -= h;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // After every resize the page learns whether the window is maximized.
        if (m.Msg == WM_SIZE) FensterMelden();
    }
}
