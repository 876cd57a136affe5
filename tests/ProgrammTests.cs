/*
 * Drives the whole program as a separate process through Programm. Each line sent is a page
 * action, a JSON message or an address, and each test waits for printed responses or js: script
 * lines. Covered are the single-window lock, setup leftovers, unknown and foreign addresses, own
 * music, closing, updating and a rejected licence.
 */
namespace BrasaVel.Tests;

public class ProgrammTests
{
    [Fact]
    public void StartZeigtDieSeiteUndEinZweiterStartEndet()
    {
        Directory.CreateDirectory(Aktualisierung.Ordner);
        // The leftover setup must be gone once the page is served, since Main calls
        // Aktualisierung.ResteAufraeumen before creating the window.
        string rest = Path.Combine(Aktualisierung.Ordner, "BrasaVel-Setup-0.0.1.exe");
        File.WriteAllText(rest, "alt");

        using var erster = new Programm();
        Assert.StartsWith("https://brasavel.app/ 200 OK | Content-Type: text/html", erster.Warte("https://brasavel.app/ "));
        Assert.False(File.Exists(rest));

        // The second start finds the lock held by the first, brings that window forward and must
        // exit with code 0, while the first still answers afterwards.
        using var zweiter = new Programm();
        Assert.True(zweiter.Endet());
        erster.Seite("{\"a\":\"bereit\"}");
        erster.Warte("gkwFenster(");
    }

    [Fact]
    public void UnbekannteDateienUndFremdeAdressen()
    {
        using var p = new Programm();
        p.Seite("https://brasavel.app/gibt-es-nicht.js");
        p.Warte("https://brasavel.app/gibt-es-nicht.js 404 Not Found");
        // Addresses outside the app's own site are cancelled in NavigationStarting, which the stub
        // prints as abgebrochen.
        p.Seite("https://example.org/");
        p.Warte("abgebrochen: https://example.org/");
    }

    [Fact]
    public void EigeneMusikWirdGewaehltGespieltUndZurueckgesetzt()
    {
        string text = Path.Combine(Path.GetTempPath(), "lied.txt"), musik = Path.Combine(Path.GetTempPath(), "lied.mp3");
        File.WriteAllText(text, "text");
        File.WriteAllText(musik, "musik");

        using var p = new Programm();
        p.Seite("{\"a\":\"musikWaehlen\"}");
        Programm.Waehle(text);
        p.Warte("gkwMeldung(\"Diese Datei ist keine Musikdatei");
        p.Seite("{\"a\":\"musikWaehlen\"}");
        Programm.Waehle(musik);
        p.Warte("gkwMusikGewaehlt(");
        string kopie = Path.GetFileName(Assert.Single(Directory.GetFiles(Start.MusikOrdner)));
        p.Seite("https://brasavel.app/eigene-musik/" + kopie);
        Assert.EndsWith(" 200 OK | Content-Type: audio/mpeg | Cache-Control: no-store | 5 Bytes", p.Warte(kopie));

        p.Seite("{\"a\":\"musikZuruecksetzen\"}");
        p.Seite("{\"a\":\"bereit\"}");
        p.Warte("gkwFenster(");
        Assert.Empty(Directory.GetFiles(Start.MusikOrdner));
    }

    [Fact]
    public void SeiteFragtNachDemFensterUndSchliesstEs()
    {
        using var p = new Programm();
        p.Seite("{\"a\":\"bereit\"}");
        p.Warte("js: window.gkwFenster && window.gkwFenster(");
        p.Seite("{\"a\":\"zu\"}");
        Assert.True(p.Endet());
    }

    [Fact]
    public void UpdateWirdGeladenUndNachDemEndeGestartet()
    {
        // Als Setup dient hier ein kleines Mono-Werkzeug: es meldet sich, sobald es läuft.
        string setup = Path.Combine(Programm.UpdateOrdner, "BrasaVel-Setup-9.9.9.exe");
        // Any executable serves as the setup; its banner appearing after the program ends shows
        // that Start launched it after exit.
        File.Copy("/usr/lib/mono/4.5/sn.exe", setup, true);
        try
        {
            using var p = new Programm();
            p.Seite("{\"a\":\"update\"}");
            p.Warte("{\"zustand\":\"neu\",\"version\":\"9.9.9\"");
            p.Seite("{\"a\":\"updateLaden\"}");
            p.Warte("{\"zustand\":\"laden\"");
            p.Warte("{\"zustand\":\"start\"}");
            Assert.True(p.Endet());
            p.Warte("Mono StrongName");
        }
        finally
        {
            File.Delete(setup);
        }
    }

    [Fact]
    public void LizenzZustandUndAbgelehnteAnmeldung()
    {
        using var p = new Programm();
        p.Seite("{\"a\":\"lizenz\"}");
        p.Warte("gkwLizenz({\"aktiv\":false,\"token\":\"\"})");
        p.Seite("{\"a\":\"lizenzAktivieren\",\"token\":\"ABC-123\"}");
        p.Warte("gkwLizenz({\"aktiv\":false,\"token\":\"\",\"meldung\":\"Diese Lizenz ist nicht g\\u00FCltig.\"})");
    }
}
