// Stand-in for the mod's cloud API, which cannot be had here: a small HTTP server on loopback that
// serves what the mod calls, computed from a pack folder on disk. The pack folder holds one
// subfolder per version (named like 1.0.0), each with the pack's files at their paths under the
// server's Mods/; the pack's name is the folder's name. Manifests are signed on each request with
// an Ed25519 key pair made at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using QuavaRix;

public class CloudServer : IDisposable
{
    private readonly string _slug;
    private readonly string _token;
    private readonly string _packDir;
    private readonly Ed25519PrivateKeyParameters _key = new Ed25519PrivateKeyParameters(new SecureRandom());
    private readonly string _keyId;
    /// <summary>The signing key's public half in base64, the value for trustedPublicKey.</summary>
    public readonly string PublicKey;
    private readonly string _revokedAt;
    private readonly HttpListener _listener = new HttpListener();

    public CloudServer(int port, string slug, string token, string packDir, bool revokeKey)
    {
        _slug = slug;
        _token = token;
        _packDir = Path.GetFullPath(packDir).TrimEnd(Path.DirectorySeparatorChar);
        var publicKey = _key.GeneratePublicKey().GetEncoded();
        _keyId = "standin-" + Hex(publicKey).Substring(0, 16);
        PublicKey = Convert.ToBase64String(publicKey);
        _revokedAt = revokeKey ? DateTime.UtcNow.ToString("o") : null;
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    /// <summary>Usage: Cloud.exe PORT SLUG TOKEN PACK_FOLDER [--revoke-key]</summary>
    public static void Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: Cloud.exe PORT SLUG TOKEN PACK_FOLDER [--revoke-key]");
            Environment.Exit(2);
        }
        var server = new CloudServer(int.Parse(args[0]), args[1], args[2], args[3], args.Contains("--revoke-key"));
        server.Start();
        Console.WriteLine("Cloud stand-in on http://127.0.0.1:" + args[0] + " for slug " + args[1] + ", pack " + server._packDir +
                          ", key " + server._keyId + (server._revokedAt != null ? " (revoked)" : "") +
                          ", trustedPublicKey " + server.PublicKey);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _listener.Close();
    }

    /// <summary>The bytes sent for a response to path; a test's subclass may tamper with them.</summary>
    protected virtual byte[] Body(string path, byte[] body)
    {
        return body;
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; } // closed
            try { Handle(ctx); }
            catch (Exception e)
            {
                Console.WriteLine("Cloud stand-in: " + ctx.Request.Url.AbsolutePath + " failed: " + e.Message);
                Respond(ctx, 500, null);
            }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var parts = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length < 4 || parts[0] != "api" || parts[1] != "v1")
        {
            Respond(ctx, 404, null);
        }
        else if (parts[2] == "servers" && parts.Length == 5 && parts[4] == "heartbeat" && req.HttpMethod == "POST")
        {
            if (parts[3] != _slug || req.Headers["Authorization"] != "Bearer " + _token)
            {
                Respond(ctx, 401, null);
                return;
            }
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                Console.WriteLine("Heartbeat from " + _slug + ": " + reader.ReadToEnd());
            Respond(ctx, 200, CanonicalJson.Encode(JsonTree.Object(null)));
        }
        else if (parts[2] == "servers" && parts[3] == _slug && (parts.Length == 5 || parts.Length == 6) && parts[4] == "manifest")
        {
            var manifest = Manifest(parts.Length == 6 ? parts[5] : null);
            Respond(ctx, manifest == null ? 404 : 200, manifest == null ? null : CanonicalJson.Encode(manifest));
        }
        else if (parts[2] == "keys" && parts.Length == 4 && parts[3] == _keyId)
        {
            Respond(ctx, 200, CanonicalJson.Encode(JsonTree.Object(new Dictionary<string, JsonTree>
            {
                { "publicKey", JsonTree.String(PublicKey) },
                { "revokedAt", _revokedAt == null ? JsonTree.Null() : JsonTree.String(_revokedAt) },
            })));
        }
        else if (parts[2] == "files" && parts.Length == 4)
        {
            var file = Directory.GetFiles(_packDir, "*", SearchOption.AllDirectories)
                                .FirstOrDefault(f => Sha256(f) == parts[3].ToLowerInvariant());
            Respond(ctx, file == null ? 404 : 200, file == null ? null : File.ReadAllBytes(file));
        }
        else
        {
            Respond(ctx, 404, null);
        }
    }

    /// <summary>
    /// The signed manifest of version, or of the newest version when version is null; null when
    /// there is no such version.
    /// </summary>
    private JsonTree Manifest(string version)
    {
        var versions = Directory.GetDirectories(_packDir).Select(Path.GetFileName).ToList();
        if (version == null)
        {
            Version parsed;
            version = versions.OrderBy(v => Version.TryParse(v, out parsed) ? parsed : new Version(0, 0))
                              .ThenBy(v => v, StringComparer.Ordinal).LastOrDefault();
        }
        if (version == null || !versions.Contains(version)) return null;

        var dir = Path.Combine(_packDir, version);
        var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => JsonTree.Object(new Dictionary<string, JsonTree>
            {
                { "path", JsonTree.String(f.Substring(dir.Length + 1).Replace('\\', '/')) },
                { "sha256", JsonTree.String(Sha256(f)) },
                { "size", JsonTree.Number(new FileInfo(f).Length) },
            }))
            .ToList();
        var fields = new Dictionary<string, JsonTree>
        {
            { "name", JsonTree.String(Path.GetFileName(_packDir)) },
            { "version", JsonTree.String(version) },
            { "files", JsonTree.Array(files) },
        };

        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        var signed = CanonicalJson.Encode(JsonTree.Object(fields));
        signer.BlockUpdate(signed, 0, signed.Length);
        fields["signature"] = JsonTree.Object(new Dictionary<string, JsonTree>
        {
            { "publicKeyId", JsonTree.String(_keyId) },
            { "value", JsonTree.String(Hex(signer.GenerateSignature())) },
        });
        return JsonTree.Object(fields);
    }

    private void Respond(HttpListenerContext ctx, int status, byte[] body)
    {
        try
        {
            ctx.Response.StatusCode = status;
            if (body != null)
            {
                body = Body(ctx.Request.Url.AbsolutePath, body);
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            ctx.Response.Close();
        }
        catch (Exception) { /* the client went away */ }
    }

    private static string Sha256(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            return Hex(sha.ComputeHash(stream));
    }

    private static string Hex(byte[] bytes)
    {
        return string.Concat(bytes.Select(b => b.ToString("x2")));
    }
}
