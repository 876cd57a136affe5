/*
 * Checks the licence flow: a blank token is refused before any request and leaves UpdateParameter
 * null, a stored token the server rejects is deleted by Nachpruefen, and SignaturPruefen accepts
 * only the unchanged payload with its signature.
 */
namespace BrasaVel.Tests;

public class LizenzTests
{
    [Fact]
    public async Task LeeresTokenWirdNichtGefragtUndNichtGespeichert()
    {
        var lizenz = new Lizenz();
        var (ok, meldung) = await lizenz.Aktivieren("  ");
        Assert.False(ok);
        Assert.Equal("Bitte einen Lizenzschlüssel eingeben.", meldung);
        Assert.Null(lizenz.UpdateParameter());
    }

    [Fact]
    public async Task AbgelehntesTokenWirdBeimNachpruefenEntfernt()
    {
        Directory.CreateDirectory(Start.DatenOrdner);
        // Writing the file Lizenz reads imitates an earlier activation; the server's 403 makes
        // Pruefen return false rather than null, so the file is deleted.
        File.WriteAllText(Path.Combine(Start.DatenOrdner, "lizenz.txt"), "ABC-123");
        var lizenz = new Lizenz();
        Assert.Equal("ABC-123", lizenz.UpdateParameter()?.license);

        Assert.Equal("{\"aktiv\":false,\"token\":\"\"}", (await lizenz.Nachpruefen()).ToJsonString());
        Assert.Null(lizenz.UpdateParameter());
    }

    [Fact]
    public async Task NurDieUnveraenderteAngabeTraegtEineGueltigeUnterschrift()
    {
        string setup = Path.Combine(Programm.UpdateOrdner, "BrasaVel-Setup-9.9.9.exe");
        File.WriteAllText(setup, "neu");
        try
        {
            var (_, jo, _) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/version", new { produkt = "brasavel" });
            string nutzlast = (string)jo!["versionNutzlast"]!, signatur = (string)jo["versionSignatur"]!;
            Assert.True(Lizenz.SignaturPruefen(nutzlast, signatur));
            // A changed version, a signature that is not Base64, and a correctly sized signature
            // that was never signed must each give false.
            Assert.False(Lizenz.SignaturPruefen(nutzlast.Replace("9.9.9", "9.9.8"), signatur));
            Assert.False(Lizenz.SignaturPruefen(nutzlast, "kein-base64!"));
            Assert.False(Lizenz.SignaturPruefen(nutzlast, Convert.ToBase64String(new byte[256])));
        }
        finally
        {
            File.Delete(setup);
        }
    }
}
