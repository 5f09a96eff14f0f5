// Stand-in for the program's native core, which can't be had here. It is compiled into the
// program and answers the same commands: "update_verify" checks a release signed with the
// stand-in update key (its key pair is stubs/update-key.xml, the public half is below),
// "update_bundle" accepts an existing EXE, and "read" returns the game's current frame from the
// JSON file named by the environment variable RR4_GAME, which a tester writes in place of the game.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RF4FishOverlay;

/// <summary>The core's answer: a refusal carries its message in Error.</summary>
sealed record CoreReply(bool Ok, string Error = "", string UpdatePayload = "", JsonElement Frame = default);

static class Core
{
    const string UpdateKey = "<RSAKeyValue><Modulus>3wxISfiTpxwQYG/Ul8n9tJGKzwxOcOF1JEKZpSptUo5ZkiRC+OR8v/PhEZ2h+497LjKkHRuq/NH1N/cNWfyq230gZoXLX97KcoiKWQzD41bPkk18KorxgyeHKm2q/XNGuTH8rT2xJal84YwmxH1H7ETqGG2tzMTsdBZlS1WMesGxOgv6gTENDD22avTW1gzqOwhJ0BNpelFVJotwdVpf/Wa05OeWEq4Nak1zb1eCXqTXFXmTTp1y18lnCtLYERiBtlE/P6AVxRiwreEwifIbNn6vKTiUjkCyaCAKyyaiuxkgPWSrfe+D/49Ix3GBLw9ndnvGmtP7OcqZ28B8NDTfzw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Runs one command. With check set, a refusal throws InvalidDataException with the core's message.</summary>
    internal static CoreReply Send(object request, bool check)
    {
        CoreReply reply;
        try
        {
            using var doc = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(request));
            var root = doc.RootElement;
            reply = root.GetProperty("cmd").GetString() switch
            {
                "update_verify" => VerifyUpdate(root),
                "update_bundle" => File.Exists(root.GetProperty("path").GetString()) ? new(true) : new(false, "Файл RR4 не найден."),
                "read" => Read(),
                _ => new(false, "Неизвестная команда.")
            };
        }
        catch (Exception error)
        {
            reply = new(false, error.Message);
        }
        if (check && !reply.Ok) throw new InvalidDataException(reply.Error);
        return reply;
    }

    static CoreReply VerifyUpdate(JsonElement request)
    {
        var envelope = request.GetProperty("envelope");
        var payload = envelope.GetProperty("payload").GetString()!;
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(UpdateKey);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(envelope.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return new(false, "Подпись обновления не подтверждена.");
        }
        using var signed = JsonDocument.Parse(payload);
        if (signed.RootElement.GetProperty("nonce").GetString() != request.GetProperty("nonce").GetString())
            return new(false, "Ответ сервера обновлений не относится к этому запросу.");
        var path = request.GetProperty("path").GetString() ?? "";
        if (path.Length > 0)
        {
            using var file = File.OpenRead(path);
            if (file.Length != signed.RootElement.GetProperty("size").GetInt64() ||
                !Convert.ToHexString(SHA256.HashData(file)).Equals(signed.RootElement.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                return new(false, "Файл обновления не совпал с подписанным.");
        }
        return new(true, UpdatePayload: payload);
    }

    /// <summary>The frame file, parsed; no variable, no file or a file that doesn't parse means the game isn't running.</summary>
    static CoreReply Read()
    {
        var path = Environment.GetEnvironmentVariable("RR4_GAME");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new(false, "Игра не запущена.");
        using var frame = JsonDocument.Parse(File.ReadAllText(path));
        return new(true, Frame: frame.RootElement.Clone());
    }
}
