// Stand-in for the two servers the launcher talks to, for trying it on this machine: the update
// server (/update/info, a release signed with the stand-in update key; /update/download, that
// release) and the friends' spots server (/rr4/points/data, the spots file less the reports older
// than `days`). Usage: Server <port> <release.exe> <spots.json> [update-key.xml]
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Server <port> <release.exe> <spots.json> [update-key.xml]");
    return 2;
}
string release = args[1], spots = args[2];
using var key = RSA.Create();
key.FromXmlString(File.ReadAllText(args.Length > 3 ? args[3] : Path.Combine("stubs", "update-key.xml")));
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    try
    {
        byte[] body = request.Url!.AbsolutePath switch
        {
            "/update/info" => Info(request.QueryString["nonce"] ?? ""),
            "/update/download" => File.ReadAllBytes(release),
            "/rr4/points/data" => Spots(double.Parse(request.QueryString["days"] ?? "5", CultureInfo.InvariantCulture)),
            _ => []
        };
        if (body.Length == 0) response.StatusCode = 404;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error.Message);
        response.StatusCode = 500;
    }
    Console.WriteLine($"{request.HttpMethod} {request.Url!.PathAndQuery} {response.StatusCode}");
    response.Close();
}

// {version, size, sha256, nonce} of the release file, signed with the private half of the key.
byte[] Info(string nonce)
{
    var bytes = File.ReadAllBytes(release);
    var payload = JsonSerializer.Serialize(new
    {
        version = FileVersionInfo.GetVersionInfo(release).ProductVersion!.Split('+')[0],
        size = bytes.Length,
        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        nonce
    });
    var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    return JsonSerializer.SerializeToUtf8Bytes(new { signed_release = new { payload, signature } });
}

byte[] Spots(double days)
{
    var root = JsonNode.Parse(File.ReadAllText(spots))!;
    var oldest = DateTimeOffset.UtcNow.AddDays(-days);
    foreach (var spot in root["spots"]!.AsArray())
    {
        var reports = spot!["reports"]!.AsArray();
        foreach (var old in reports.Where(r => DateTimeOffset.Parse((string)r!["reported_at"]!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) < oldest).ToList())
            reports.Remove(old);
    }
    return Encoding.UTF8.GetBytes(root.ToJsonString());
}
