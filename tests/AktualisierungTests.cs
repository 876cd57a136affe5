/*
 * Exercises the update check against the server, which offers the highest setup file in
 * UPDATE_ORDNER. With no newer file the plan carries no URL, a download whose hash does not match
 * the plan must fail and leave Aktualisierung.Ordner empty, and version strings are expected to
 * compare part by part as numbers.
 */
namespace BrasaVel.Tests;

public class AktualisierungTests
{
    [Fact]
    public async Task OhneNeuereFassungIstDasProgrammAktuell()
    {
        var (plan, fehler) = await Aktualisierung.Fragen();
        Assert.Equal(("", ""), (fehler, plan!.Url));

        // A setup with exactly the running version is offered by the server, yet it must not count
        // as newer, so the URL stays empty.
        string setup = Path.Combine(Programm.UpdateOrdner, $"BrasaVel-Setup-{Aktualisierung.Version}.exe");
        File.WriteAllText(setup, "gleich");
        try
        {
            (plan, fehler) = await Aktualisierung.Fragen();
            Assert.Equal(("", Aktualisierung.Version, ""), (fehler, plan!.Version, plan.Url));
        }
        finally
        {
            File.Delete(setup);
        }
    }

    [Fact]
    public async Task FalschePruefsummeLoeschtDieGeladeneDatei()
    {
        string setup = Path.Combine(Programm.UpdateOrdner, "BrasaVel-Setup-9.9.9.exe");
        File.WriteAllText(setup, "neu");
        try
        {
            var plan = new Aktualisierung.Plan("9.9.9", new string('0', 64),
                "https://updates.example/downloads/BrasaVel-Setup-9.9.9.exe", "");
            var (ok, meldung) = await Aktualisierung.LadenUndStarten(plan, new Lizenz(), (_, _) => { });
            Assert.False(ok);
            Assert.Equal("Die geladene Datei stimmt nicht mit der Prüfsumme überein und wurde gelöscht.", meldung);
            Assert.Empty(Directory.GetFiles(Aktualisierung.Ordner));
        }
        finally
        {
            File.Delete(setup);
        }
    }

    [Fact]
    public void VersionenWerdenAlsZahlenVerglichen()
    {
        // As text, 1.10.0 would sort below 1.9.9; numerically 10 beats 9. The test also expects
        // 1.0 not to be newer than 1.0.0, and a suffix not to make 1.2.0-beta newer.
        Assert.True(Aktualisierung.Neuer("1.10.0", "1.9.9"));
        Assert.True(Aktualisierung.Neuer("2", "1.9.9"));
        Assert.False(Aktualisierung.Neuer("1.0", "1.0.0"));
        Assert.False(Aktualisierung.Neuer("1.2.0-beta", "1.2.0"));
    }
}
