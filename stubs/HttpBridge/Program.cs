// Stand-in for the cloud's HTTP device bridge, which is gone: a small server on this machine that
// keeps each device's config, serves it to devices, takes their events and lets the cloud side set
// a new config. Every device request must carry a JWT signed by one of the public keys given at start.
// Usage: HttpBridge <port> <public key PEM>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

class Program
{
    static readonly Regex DevicePath = new Regex(@"/projects/([^/]+)/locations/[^/]+/registries/[^/]+/devices/([^/:]+)(/config|:publishEvent|:modifyCloudToDeviceConfig)$");
    /// <summary>
    /// Configs are keyed by device ID alone, so the same ID under two projects or registries shares
    /// one config, whereas the cloud scoped each device by project, region and registry.
    /// </summary>
    static readonly Dictionary<string, (long Version, string BinaryData)> Configs = new Dictionary<string, (long, string)>();
    static readonly List<AsymmetricAlgorithm> Keys = new List<AsymmetricAlgorithm>();

    static void Main(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
        {
            Keys.Add(ReadPublicKey(File.ReadAllText(args[i])));
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("HTTP bridge listening on 127.0.0.1:" + args[0] + " with " + Keys.Count + " device key(s)");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    static AsymmetricAlgorithm ReadPublicKey(string pem)
    {
        RSA rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return rsa;
        }
        catch (Exception)
        {
            ECDsa ec = ECDsa.Create();
            ec.ImportFromPem(pem);
            return ec;
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        Match match = DevicePath.Match(request.Url.AbsolutePath);
        if (!match.Success)
        {
            context.Response.StatusCode = 404;
            return;
        }
        string project = match.Groups[1].Value, device = match.Groups[2].Value, call = match.Groups[3].Value;
        string body = new StreamReader(request.InputStream).ReadToEnd();
        lock (Configs)
        {
            (long Version, string BinaryData) config = Configs.TryGetValue(device, out var known) ? known : (1, "");
            if (call == ":modifyCloudToDeviceConfig" && request.HttpMethod == "POST")
            {
                // The cloud side's call; it carries no device token.
                Configs[device] = (config.Version + 1, JsonDocument.Parse(body).RootElement.GetProperty("binaryData").GetString());
                Console.WriteLine("config of " + device + " set, version " + (config.Version + 1));
                // Answers with an empty object, whereas the cloud's modifyCloudToDeviceConfig
                // returned the new DeviceConfig.
                Reply(context, 200, "{}");
                return;
            }
            if (!Authorized(request.Headers["authorization"], project))
            {
                Console.WriteLine("401 for " + device);
                context.Response.StatusCode = 401;
                return;
            }
            if (call == "/config" && request.HttpMethod == "GET")
            {
                Reply(context, 200, JsonSerializer.Serialize(new { version = config.Version.ToString(), binaryData = config.BinaryData }));
            }
            else if (call == ":publishEvent" && request.HttpMethod == "POST")
            {
                // The device sends {'binary_data': '<Base64>'}, with single quotes.
                Match data = Regex.Match(body, @"binary_data['""]\s*:\s*['""]([^'""]*)['""]");
                Console.WriteLine("event from " + device + ": " + Encoding.UTF8.GetString(Convert.FromBase64String(data.Groups[1].Value)));
                Reply(context, 200, "{}");
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }

    /// <summary>
    /// "Bearer <JWT>" whose signature verifies with a registered key, for the project, not expired.
    /// </summary>
    static bool Authorized(string authorization, string project)
    {
        if (authorization == null || !authorization.StartsWith("Bearer "))
        {
            return false;
        }
        string[] parts = authorization.Substring(7).Split('.');
        if (parts.Length != 3)
        {
            return false;
        }
        try
        {
            JsonElement header = JsonDocument.Parse(FromBase64Url(parts[0])).RootElement;
            JsonElement claims = JsonDocument.Parse(FromBase64Url(parts[1])).RootElement;
            byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            byte[] signature = FromBase64Url(parts[2]);
            string alg = header.GetProperty("alg").GetString();
            bool verified = false;
            // Any registered key accepts any device, whereas the cloud checked a token only
            // against the keys registered for that device.
            foreach (AsymmetricAlgorithm key in Keys)
            {
                verified |= alg == "RS256" && key is RSA rsa && rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                         || alg == "ES256" && key is ECDsa ec && ec.VerifyData(signed, signature, HashAlgorithmName.SHA256);
            }
            // Only audience and expiry are checked; the cloud also rejected tokens whose exp lay
            // more than a day after iat.
            return verified && claims.GetProperty("aud").GetString() == project
                && claims.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception)
        {
            return false;
        }
    }

    static byte[] FromBase64Url(string text)
    {
        string base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    static void Reply(HttpListenerContext context, int status, string json)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(data, 0, data.Length);
    }
}
