using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaVel;

/// <summary>
/// Die Lizenz des Nutzers: ein Token, das der Lizenz-Server auf updates.example bestätigt.
/// Gespeichert wird das Token nur, wenn der Server es als gültig meldet.
/// </summary>
internal sealed class Lizenz
{
    private const string Plugin = "brasavel";

    // Öffentlicher Schlüssel des Update-Servers. Damit werden seine Angaben geprüft.
    private const string Schluessel = "<RSAKeyValue><Modulus>k+23n7aEor1XKUUDS/PUpAJ0WdXRorBBiKc4usqAWRm5CqV1P4qWqRbumymmdDuqeKUbIFGzpBxLlAwwkPmnMESEBjB5sIJNlLn7e2nR5vQ4LbNcEYxYsYxQ7JxSJJ9ilhVRptAnda8CGUPGrf1HCjz7yr2qKZoKYCG2xq56QOWax+7OAtVmyvuReZi1+YywqX38cf//UFUv/BUttZ5RTKCKRhD1Wc8mWOhKrOx+5He7knG0vyCyz0sDpOgbm5Rk8Eyh1lch/gXAYnCqd2Rwwcv/ki1RixZc4QQeaJ4oAv0a5eLcvGtGfTSuly34X71uBa3NG2QMl6CcObA9dO+rzQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string Datei => Path.Combine(Start.DatenOrdner, "lizenz.txt");

    /// <summary>
    /// Read fresh from the file on every use, so all members see the current state. A missing file
    /// gives "", and surrounding whitespace is dropped.
    /// </summary>
    private static string Token => File.Exists(Datei) ? File.ReadAllText(Datei).Trim() : "";

    public JsonObject Zustand()
    {
        string token = Token;
        return new() { ["aktiv"] = token != "", ["token"] = token };
    }

    public (string plugin, string license, string domain)? UpdateParameter()
        => Token is var token && token == "" ? null : (Plugin, token, Environment.MachineName);

    public void TokenEntfernen()
    {
        // A file that cannot be deleted is left in place and no error is raised.
        try { File.Delete(Datei); } catch { }
    }

    /// <summary>Meldet das Token beim Server an. Liefert (true, "") oder (false, Meldung).</summary>
    public async Task<(bool ok, string meldung)> Aktivieren(string token)
    {
        token = token.Trim();
        if (token == "") return (false, "Bitte einen Lizenzschlüssel eingeben.");
        var (gueltig, meldung) = await Pruefen(token);
        // Both false and null stop here, so an unreachable server also blocks activation and the
        // user sees the connection message.
        if (gueltig != true) return (false, meldung);
        Directory.CreateDirectory(Start.DatenOrdner);
        File.WriteAllText(Datei, token);
        return (true, "");
    }

    /// <summary>Fragt den Server noch einmal. Lehnt er ab, ist das Token weg; ohne Verbindung bleibt es.</summary>
    public async Task<JsonObject> Nachpruefen()
    {
        string token = Token;
        // Only an explicit rejection removes the token. A null result (no connection) keeps it.
        if (token != "" && (await Pruefen(token)).gueltig == false) TokenEntfernen();
        return Zustand();
    }

    // gueltig ist null, wenn der Server nicht zu erreichen war.
    private static async Task<(bool? gueltig, string meldung)> Pruefen(string token)
    {
        var (status, jo, fehler) = await AnfrageIntern("/wp-json/lanvedor/v1/lizenz",
            new { plugin = Plugin, license = token, domain = Environment.MachineName });
        if (fehler is not null) return (null, fehler);
        // Needs both status 200 and "gueltig": true. A 200 without that field counts as rejected.
        if (status == 200 && (bool?)jo?["gueltig"] == true) return (true, "");
        return (false, (string?)jo?["message"] ?? "Der Lizenz-Server hat die Lizenz nicht bestätigt.");
    }

    public static async Task<(int status, JsonObject? jo, string? fehler)> AnfrageIntern(string pfad, object daten)
    {
        try
        {
            using var antwort = await Netz.PostAsJsonAsync("https://updates.example" + pfad, daten);
            JsonObject? jo;
            // A body that is not a JSON object gives jo null, but the status code is still
            // returned.
            try { jo = JsonNode.Parse(await antwort.Content.ReadAsStringAsync()) as JsonObject; }
            catch { jo = null; }
            return ((int)antwort.StatusCode, jo, null);
        }
        catch
        {
            // Any failure, including the 15-second timeout, ends here with status 0.
            return (0, null, "Keine Verbindung zum Internet oder zum Lizenz-Server.");
        }
    }

    /// <summary>Prüft eine Unterschrift (RSA, SHA-256, PKCS#1 v1.5, Base64) mit dem Schlüssel oben.</summary>
    public static bool SignaturPruefen(string nutzlast, string signatur)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(Schluessel);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Bad Base64 or an unreadable key gives false instead of an exception.
            return false;
        }
    }
}
