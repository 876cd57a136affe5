using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace BrasaVel;

/// <summary>
/// Sucht nach einer neueren Fassung des Programms und holt sie.
///
/// Das Programm fragt den Update-Server. Der Server liefert eine Angabe als Text und
/// dazu eine Unterschrift mit seinem Schlüssel. Geprüft wird die Unterschrift mit dem
/// Schlüssel, der im Programm eingebacken ist. Nur eine gültige Unterschrift lässt
/// eine andere Fassung zu. So kann niemand unterwegs eine Fassung unterschieben.
/// </summary>
internal static class Aktualisierung
{
    private const string Produkt = "brasavel";
    private const string Server = "updates.example";

    public sealed record Plan(string Version, string Sha, string Url, string Hinweis);

    public static string Version
    {
        get
        {
            var v = typeof(Aktualisierung).Assembly.GetName().Version;
            // Without an assembly version, "0.0.0" is used, so any real server version counts as
            // newer.
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string Ordner => Path.Combine(Path.GetTempPath(), "brasavel-update");

    /// <summary>Räumt alte geladene Fassungen weg. Lässt einen Ordner stehen, in dem noch etwas liegt.</summary>
    public static void ResteAufraeumen()
    {
        try
        {
            if (!Directory.Exists(Ordner)) return;
            foreach (var f in Directory.GetFiles(Ordner))
            {
                // A file that cannot be deleted, for example one still in use, is skipped, and the
                // folder then stays.
                try { File.Delete(f); } catch { }
            }
            try { if (!Directory.EnumerateFileSystemEntries(Ordner).Any()) Directory.Delete(Ordner); }
            catch { }
        }
        catch { }
    }

    // ---------- Anfrage ----------

    /// <summary>
    /// Fragt nach der neuesten Fassung. Liefert die neue Fassung, wenn es eine gibt,
    /// sonst nichts, und im Falle eines Fehlers eine Meldung.
    /// </summary>
    public static async Task<(Plan? plan, string fehler)> Fragen()
    {
        JsonObject? jo;
        try
        {
            using var antwort = await Netz.PostAsJsonAsync(
                "https://updates.example/wp-json/lanvedor/v1/version",
                new { produkt = Produkt }, new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
            if (!antwort.IsSuccessStatusCode)
                return (null, "Der Update-Server antwortet gerade nicht. Bitte später noch einmal versuchen.");
            jo = JsonNode.Parse(await antwort.Content.ReadAsStringAsync()) as JsonObject;
        }
        catch
        {
            return (null, "Keine Verbindung zum Internet oder zum Update-Server.");
        }
        if (jo is null) return (null, "Die Antwort des Update-Servers ist unlesbar.");

        string nutzlast = (string?)jo["versionNutzlast"] ?? "";
        string signatur = (string?)jo["versionSignatur"] ?? "";
        string hinweis  = (string?)jo["versionHinweis"] ?? "";

        // Kein Plan eingetragen: der Server gibt nur eine einfache Versionsnummer zurück
        // (alter Stand). Dann gibt es keine verlässliche Angabe zum Laden, und es wird
        // nichts geladen.
        if (nutzlast == "" || signatur == "")
        {
            string version = (string?)jo["version"] ?? "";
            if (version != "" && Neuer(version, Version))
                return (null, "Auf dem Server liegt Version " + version + ", aber ohne gültige Unterschrift. Es wird nichts geladen.");
            // An empty Sha and Url again mean nothing to load. If the server sends no version at
            // all, the program's own version is reported.
            return (new Plan(version == "" ? Version : version, "", "", hinweis), "");
        }

        // The signature is checked over the exact text received. Only after that is the text
        // parsed, so nothing unsigned is read from it.
        if (!SignaturPruefen(nutzlast, signatur))
            return (null, "Die Angabe zur neuen Version trägt keine gültige Unterschrift.");

        JsonObject? po;
        try { po = JsonNode.Parse(nutzlast) as JsonObject; }
        catch { po = null; }
        if (po is null) return (null, "Die Angabe zur neuen Version ist unlesbar.");

        string? prod = (string?)po["produkt"];
        // A missing or empty product field is accepted. Only a different name is rejected.
        if (!string.IsNullOrEmpty(prod) && prod != Produkt)
            return (null, "Die Angabe gehört zu einem anderen Programm.");

        string sha = ((string?)po["sha256"] ?? "").ToLowerInvariant();
        // The version inside the signed payload wins. The outer field, which carries no signature,
        // is used only when the payload has none.
        string angeboteneVersion = (string?)po["version"] ?? (string?)jo["version"] ?? "";

        // A plan with empty Sha and Url means there is nothing to load. The checks on hash and
        // address below apply only to a real update.
        if (!Neuer(angeboteneVersion, Version))
            return (new Plan(angeboteneVersion, "", "", hinweis), "");

        if (!System.Text.RegularExpressions.Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            return (null, "In der Angabe zur neuen Version fehlt die Prüfsumme.");
        if (!Uri.TryCreate((string?)po["downloadUrl"] ?? "", UriKind.Absolute, out var url) || !EigeneAdresse(url))
            return (null, "Die Adresse der neuen Version zeigt nicht auf updates.example.");

        return (new Plan(angeboteneVersion, sha, url.ToString(), hinweis), "");
    }

    // ---------- Laden ----------

    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(30) };

    // Wird von verschiedenen Plänen geteilt, damit nicht zwei auf dieselbe Datei zielen.
    private static bool laeuft;

    /// <summary>Holt die Download-Adresse mit der Lizenz vom Server. Liefert nichts, wenn das nicht gelingt.</summary>
    private static async Task<string?> LizenzLink(Lizenz lizenz)
    {
        var p = lizenz.UpdateParameter();
        if (!p.HasValue) return null;
        var (status, jo, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/plugin-update", new
        {
            plugin = p.Value.plugin, license = p.Value.license, domain = p.Value.domain,
        });
        // Every failure gives null, so the caller falls back to the address in the plan.
        if (fehler is not null || status != 200 || jo is null) return null;
        string paket = (string?)jo["paket"] ?? "";
        return Uri.TryCreate(paket, UriKind.Absolute, out var u) && EigeneAdresse(u) ? u.ToString() : null;
    }

    /// <summary>
    /// Lädt die neue Fassung, prüft die Prüfsumme und merkt sie zum Start nach dem
    /// Ende des Programms vor. Der Plan kommt aus <see cref="Fragen"/>. Er trägt die
    /// signierte Adresse und die Prüfsumme. Liefert im Erfolgsfall (true, ""), im
    /// Fehlerfall (false, Meldung).
    /// </summary>
    public static async Task<(bool ok, string fehler)> LadenUndStarten(
        Plan plan, Lizenz lizenz, Action<long, long> fortschritt)
    {
        // The flag is reset in finally, so an error does not block later attempts.
        if (laeuft) return (false, "Das Update wird schon geladen.");
        laeuft = true;

        try
        {
            Directory.CreateDirectory(Ordner);
            // Earlier downloads are removed so that only this setup file is left in the folder.
            foreach (var f in Directory.GetFiles(Ordner))
            {
                try { File.Delete(f); } catch { }
            }

            string pfad = Path.Combine(Ordner, $"BrasaVel-Setup-{plan.Version}.exe");

            // Adresse noch einmal mit der Lizenz vom Server holen. Scheitert die
            // Anfrage, gilt die Adresse aus dem Plan.
            string ziel = await LizenzLink(lizenz) ?? plan.Url;

            using var antwort = await Netz.GetAsync(ziel, HttpCompletionOption.ResponseHeadersRead);
            // RequestUri here is the address after any redirects, so it is checked before any byte
            // of the body is read.
            if (!EigeneAdresse(antwort.RequestMessage!.RequestUri!))
                return (false, "Die Umleitung führt von updates.example weg. Abgebrochen.");
            antwort.EnsureSuccessStatusCode();

            // This is 0 when the server sends no Content-Length.
            long gesamt = antwort.Content.Headers.ContentLength ?? 0;

            using (var ein = await antwort.Content.ReadAsStreamAsync())
            using (var aus = File.Create(pfad))
            using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                       System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var puffer = new byte[64 * 1024];
                long gelesen = 0;
                int n;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Starting at -1000 lets the first chunk report at once. After that, progress is
                // reported at most every 150 ms.
                long letzte = -1000;
                fortschritt(0, gesamt);
                while ((n = await ein.ReadAsync(puffer)) > 0)
                {
                    await aus.WriteAsync(puffer.AsMemory(0, n));
                    sha.AppendData(puffer, 0, n);
                    gelesen += n;
                    if (sw.ElapsedMilliseconds - letzte >= 150)
                    {
                        letzte = sw.ElapsedMilliseconds;
                        fortschritt(gelesen, gesamt);
                    }
                }
                // When the length is unknown, gesamt is 0 and the bytes read are passed as the
                // total, so the display ends full. For example, 5 MB read with no header reports
                // (5 MB, 5 MB).
                fortschritt(gelesen, gesamt > 0 ? gesamt : gelesen);

                string geladen = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // plan.Sha is lowercase hex from the signed payload. A SHA-256 digest is 64 hex
                // characters, so a plan with an empty Sha never passes here.
                if (geladen != plan.Sha)
                {
                    aus.Close();
                    try { File.Delete(pfad); } catch { }
                    return (false, "Die geladene Datei stimmt nicht mit der Prüfsumme überein und wurde gelöscht.");
                }
            }

            // Das geprüfte Setup wird nach dem Ende des Programms gestartet.
            Start.SetupNachEnde = pfad;
            return (true, "");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, "Das Update wurde nicht gestartet.");
        }
        catch (Exception ex)
        {
            return (false, "Das Update ließ sich nicht laden: " + ex.Message);
        }
        finally
        {
            laeuft = false;
        }
    }

    // ---------- Werkzeuge ----------

    private static bool EigeneAdresse(Uri u)
        => u.Scheme == "https" && (u.Host == Server || u.Host == "www.updates.example");

    /// <summary>Liegt a über b. Vergleicht Versionsnummern als Zahlen.</summary>
    public static bool Neuer(string a, string b)
    {
        // Each part counts only its leading digits, and a part without digits counts as 0. For
        // example, "1.10" is newer than "1.9" because 10 > 9, while "1.2" and "1.2.0" compare
        // equal and give false.
        int[] Zahlen(string v) => v.Split('.').Select(
            x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out int n) ? n : 0).ToArray();
        var x = Zahlen(a); var y = Zahlen(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int u = i < x.Length ? x[i] : 0;
            int v = i < y.Length ? y[i] : 0;
            if (u != v) return u > v;
        }
        return false;
    }

    /// <summary>Prüft die Unterschrift des Servers mit dem Schlüssel, der im Programm steht.</summary>
    private static bool SignaturPruefen(string nutzlast, string signatur)
        => Lizenz.SignaturPruefen(nutzlast, signatur);
}
