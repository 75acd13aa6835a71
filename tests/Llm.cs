using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Kea.Tests
{
    /// <summary>The LLM services stand-in, started once on a free port of this machine.</summary>
    public static class Llm
    {
        public const string Key = "kea-test-key";
        public static readonly LlmServices.Server Server = new LlmServices.Server(LlmServices.Server.FreePort(), Key);
        public static string Url => Server.Url;
        /// <summary>The Azure OpenAI resource https://kea.openai.azure.com, reached through https_proxy.</summary>
        public static readonly LlmServices.AzureProxy Azure = new LlmServices.AzureProxy(Url + "/azure");

        /// <summary>
        /// Sends HTTPS through the Azure stand-in's proxy and trusts its certificate in the Mono
        /// store under the given config folder, where Mono looks it up by its subject's OpenSSL
        /// hash ("openssl x509 -hash").
        /// </summary>
        public static void UseAzureProxy(string configHome)
        {
            Environment.SetEnvironmentVariable("https_proxy", Azure.Url);
            var trust = Directory.CreateDirectory(Path.Combine(configHome, ".mono", "new-certs", "Trust"));
            File.WriteAllText(Path.Combine(trust.FullName, "13a22832.0"), "-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(Azure.Certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
        }

        /// <summary>A service-account file with a throwaway key whose token_uri is the stand-in.</summary>
        public static string VertexCredentials()
        {
            var p = new RSACryptoServiceProvider(2048).ExportParameters(true);
            var pkcs1 = Der(0x30, Int(new byte[] { 0 }), Int(p.Modulus), Int(p.Exponent), Int(p.D), Int(p.P), Int(p.Q), Int(p.DP), Int(p.DQ), Int(p.InverseQ));
            var rsaEncryption = Der(0x30, Der(6, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), new byte[] { 5, 0 });
            var pkcs8 = Der(0x30, Int(new byte[] { 0 }), rsaEncryption, Der(4, pkcs1));
            var pem = "-----BEGIN PRIVATE KEY-----\n" + Convert.ToBase64String(pkcs8, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PRIVATE KEY-----\n";
            var path = Path.GetTempFileName();
            File.WriteAllText(path, new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "service_account", ["project_id"] = "kea-test", ["private_key_id"] = "1", ["private_key"] = pem,
                ["client_email"] = "kea@kea-test.iam.gserviceaccount.com", ["client_id"] = "1", ["token_uri"] = Url + "/vertex/token",
            }.ToString());
            return path;
        }

        static byte[] Der(byte tag, params byte[][] parts)
        {
            var content = parts.SelectMany(b => b).ToArray();
            var n = content.Length;
            var length = n < 128 ? new[] { (byte)n } : n < 256 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        static byte[] Int(byte[] value)
        {
            var v = value.SkipWhile((b, i) => b == 0 && i < value.Length - 1).ToArray();
            return Der(2, v[0] >= 0x80 ? new byte[] { 0 }.Concat(v).ToArray() : v);
        }
    }
}
