using System.Diagnostics;

namespace BrasaVel;

static class Start
{
    public static string DatenOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaVel");

    public static string MusikOrdner => Path.Combine(DatenOrdner, "Musik");

    /// <summary>Das geprüfte Setup, das nach dem Ende des Programms startet.</summary>
    public static string? SetupNachEnde;

    [STAThread]
    static void Main()
    {
        // Nur ein Fenster: das laufende Programm hält die Sperre auf dieser Datei,
        // darin steht sein Fenster. Ein zweiter Start holt es nach vorn und endet.
        Directory.CreateDirectory(DatenOrdner);
        using var sperre = new FileStream(Path.Combine(DatenOrdner, "fenster"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // The lock covers byte 64, past any written handle (a long has at most 20 digits). A
        // second start can still read the handle while the lock is held.
        try { sperre.Lock(64, 1); }
        catch (IOException)
        {
            if (long.TryParse(new StreamReader(sperre).ReadToEnd(), out long h)) Hauptfenster.NachVorn((IntPtr)h);
            return;
        }

        Aktualisierung.ResteAufraeumen();
        Application.EnableVisualStyles();
        var fenster = new Hauptfenster();
        // Truncate first, so a shorter handle leaves no digits from an earlier one.
        sperre.SetLength(0);
        new StreamWriter(sperre) { AutoFlush = true }.Write(fenster.Handle.ToInt64());
        Application.Run(fenster);

        if (SetupNachEnde is not null)
            Process.Start(new ProcessStartInfo(SetupNachEnde) { UseShellExecute = true });
    }
}
