using System.Collections.Concurrent;
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVel.Tests;

/// <summary>
/// Das Programm, wie ein Nutzer es startet: jede Zeile auf seiner Eingabe ist, was die
/// Seite tut, seine Ausgabe zeigt die Antworten.
/// </summary>
sealed class Programm : IDisposable
{
    /// <summary>
    /// Must name the folder the local update server serves. The tests put their setups there.
    /// </summary>
    public static string UpdateOrdner => Environment.GetEnvironmentVariable("UPDATE_ORDNER")!;

    readonly Process prozess;
    readonly BlockingCollection<string> zeilen = new();

    public Programm()
    {
        prozess = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrasaVel.exe"))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        // Null Data marks the end of output, so Warte stops instead of blocking.
        prozess.OutputDataReceived += (_, e) => { if (e.Data is null) zeilen.CompleteAdding(); else zeilen.Add(e.Data); };
        prozess.BeginOutputReadLine();
    }

    public void Seite(string zeile) => prozess.StandardInput.WriteLine(zeile);

    /// <summary>Die nächste Zeile der Ausgabe, die den Text enthält.</summary>
    public string Warte(string text)
    {
        // Lines without the text are consumed and lost. After 60 seconds the enumeration throws
        // OperationCanceledException.
        foreach (var z in zeilen.GetConsumingEnumerable(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token))
            if (z.Contains(text)) return z;
        throw new Xunit.Sdk.XunitException("Keine Zeile mit " + text);
    }

    /// <summary>Wählt im offenen Dateidialog eine Datei, wie ein Nutzer: Pfad tippen, Eingabe.</summary>
    public static void Waehle(string pfad)
    {
        // --sync waits until a window titled "Eigene Musik" exists before typing.
        Process.Start("xdotool", $"search --sync --name \"Eigene Musik\" windowfocus --sync type --delay 0 \"{pfad}\"")!.WaitForExit();
        Process.Start("xdotool", "key Return")!.WaitForExit();
    }

    /// <summary>
    /// False if the process runs longer than 30 seconds or ends with a nonzero code.
    /// </summary>
    public bool Endet() => prozess.WaitForExit(30000) && prozess.ExitCode == 0;

    public void Dispose()
    {
        if (!prozess.HasExited) prozess.Kill();
    }
}
