// Stand-in für den Server updates.example des Herstellers, auf 127.0.0.1:443.
// Update-Angaben: die höchste BrasaVel-Setup-X.Y.Z.exe im Ordner, der beim Start
// genannt wird, unterschrieben mit schluessel.pem. Der Lizenz-Server lehnt immer ab.
// Aufruf: dotnet run -- ORDNER. Das Zertifikat legt setup.sh an.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string ordner = Path.GetFullPath(args[0]);

using var rsa = RSA.Create();
rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schluessel.pem")));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile(
        "/usr/local/share/ca-certificates/updates.example.crt", "/etc/ssl/private/updates.example.key"))));
var app = builder.Build();

app.MapPost("/wp-json/lanvedor/v1/version", () =>
{
    var neueste = Directory.GetFiles(ordner)
        .Select(d => (datei: d, treffer: Regex.Match(Path.GetFileName(d), @"^BrasaVel-Setup-(\d+\.\d+\.\d+)\.exe$")))
        .Where(x => x.treffer.Success)
        .OrderByDescending(x => Version.Parse(x.treffer.Groups[1].Value))
        .FirstOrDefault();
    if (neueste.datei is null) return Results.Json(new { });

    string version = neueste.treffer.Groups[1].Value;
    using var datei = File.OpenRead(neueste.datei);
    string nutzlast = JsonSerializer.Serialize(new
    {
        produkt = "brasavel",
        version,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(datei)),
        downloadUrl = "https://updates.example/downloads/" + Path.GetFileName(neueste.datei),
    });
    string signatur = Convert.ToBase64String(
        rsa.SignData(Encoding.UTF8.GetBytes(nutzlast), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    return Results.Json(new
    {
        version,
        versionNutzlast = nutzlast,
        versionSignatur = signatur,
        versionHinweis = "Version " + version + " steht bereit.",
    });
});

app.MapGet("/downloads/{name}", (string name) =>
{
    string pfad = Path.Combine(ordner, Path.GetFileName(name));
    return File.Exists(pfad) ? Results.File(pfad, "application/octet-stream") : Results.NotFound();
});

// Both the licence check and the plugin-update route answer 403 with the same rejection whatever
// the body holds, which Lizenz.Pruefen turns into false with this message.
app.MapPost("/wp-json/lanvedor/v1/{pfad:regex(^(lizenz|plugin-update)$)}", () => Results.Json(
    new { code = "lizenz_ungueltig", message = "Diese Lizenz ist nicht gültig." }, statusCode: 403));

app.Run();
