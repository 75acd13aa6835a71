/*
 * Checks a compact JWS against an ECDsa public key and returns its decoded payload JSON, or null
 * when the token is rejected. VerifyCheckExpAndGetJson first runs VerifyAndGetJson, which splits
 * the three segments, decodes the 64-byte r||s signature, hashes the header-dot-payload text with
 * SHA-256 and verifies it. It then reads an expiry field from the payload and rejects the token
 * once that time has passed. The JWS header is never parsed, so the algorithm is fixed by this
 * code rather than by the token.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Kea.Shared;

namespace Kea
{
    // JSON Web Signature (JWS) verification - ECDSA with P-256 and SHA-256
    internal static class JwsVerifier
    {
        internal static string VerifyCheckExpAndGetJson(string jws, object pubAsObj, ILogger logger)
        {
            // This call sits outside the try below, so an exception thrown while decoding base64
            // reaches the caller instead of becoming null.
            string payloadJson = VerifyAndGetJson(jws, pubAsObj, logger);
            if (string.IsNullOrEmpty(payloadJson)) return null;

            // enforce exp
            try
            {
                var expOnly = payloadJson.Deserialise<ExpOnly>();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A payload with neither field gives Expiry 0, which is never later than now, so a
                // token without an expiry is rejected. The value is compared as Unix seconds.
                if (expOnly.Expiry <= now)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                // If the payload shape is unexpected, fail closed.
                logger?.Log("Failed to enforce exp on JWS payload", e, "jws", jws);
                return null;
            }

            return payloadJson;
        }

        /// <summary>
        /// Holds only the two expiry fields. A field missing from the payload keeps the default 0,
        /// which Expiry treats as absent.
        /// </summary>
        [DataContract]
        private sealed class ExpOnly
        {
            // "expiry" in the JWS payload, with "exp" as an alias.
            [DataMember(Name = "expiry", IsRequired = false, EmitDefaultValue = false)]
            public long Exp1 { get; set; }

            [DataMember(Name = "exp", IsRequired = false, EmitDefaultValue = false)]
            public long Exp2 { get; set; }

            // Single accessor that prefers "expiry" but falls back to "exp".
            [IgnoreDataMember]
            public long Expiry => Exp1 != 0 ? Exp1 : (Exp2 != 0 ? Exp2 : 0);
        }

        private static string VerifyAndGetJson(string jws, object pubAsObj, ILogger logger)
        {
            if (string.IsNullOrEmpty(jws)) { logger?.Log("Empty JWS"); return null; }

            // The key arrives as object; anything other than ECDsa, including null, is rejected
            // with a log entry.
            var pub = pubAsObj as ECDsa;
            if (pub == null) { logger?.Log("pubAsObj is not ECDsa", "type", pubAsObj?.GetType().Name); return null; }

            var parts0 = jws.Trim().Split('.');
            // Compact serialization needs exactly three non-empty segments, so an unsigned token
            // with an empty signature fails here.
            if (parts0.Length != 3 || parts0[0].Length == 0 || parts0[1].Length == 0 || parts0[2].Length == 0)
            {
                logger?.Log("Invalid JWS format"); return null;
            }

            // message = base64url(header) "." base64url(payload)  (ASCII bytes)
            byte[] signingInput = Encoding.ASCII.GetBytes(parts0[0] + "." + parts0[1]);

            // RS = 64 bytes (r||s)
            byte[] rs = Base64UrlDecode(parts0[2], logger);
            // A null from Base64UrlDecode means its length check failed, and that failure is
            // already logged.
            if (rs == null) return null;

            // Length check
            if (rs.Length != 64)
            {
                logger?.Log("Invalid JWS signature length", "length", rs.Length);
                if (rs.Length == 0) logger?.Log("Empty JWS signature");
                if (rs.Length < 64) logger?.Log("JWS signature too short");
                if (rs.Length > 64) logger?.Log("JWS signature too long", "length", rs.Length);
                return null;
            }

            // Split r || s
            byte[] r = new byte[32], s = new byte[32];
            // A P-256 signature is two 32-byte big-endian integers; r is the first half and s the
            // second.
            Buffer.BlockCopy(rs, 0, r, 0, 32);
            Buffer.BlockCopy(rs, 32, s, 0, 32);

            // Hash the signing input
            byte[] digest;
            using (var sha256 = SHA256.Create()) digest = sha256.ComputeHash(signingInput);

            // (1) DER-encoded signature
            bool ok = false;
            // The DER form is tried first and the raw 64 bytes second, so either signature
            // encoding is accepted by this method.
            var der = EncodeEcdsaDer(r, s);
            ok = pub.VerifyHash(digest, der);

            // (2) Fallback path: raw r||s signature
            if (!ok) ok = pub.VerifyHash(digest, rs);
            if (!ok)
            {
                logger?.Log("JWS signature verification failed",
                    "r", Convert.ToBase64String(r), "s", Convert.ToBase64String(s));
                return null;
            }

            // Return payload JSON
            var payloadBytes = Base64UrlDecode(parts0[1], logger);
            if (payloadBytes == null) return null;
            // The payload is decoded as UTF-8 but not parsed here; JSON shape is left to the
            // expiry check and the caller.
            string payloadJson = Encoding.UTF8.GetString(payloadBytes);
            return payloadJson;
        }

        private static byte[] Base64UrlDecode(string s, ILogger logger)
        {
            // Maps the URL-safe alphabet back to standard base64 and restores the padding: a
            // 22-character segment (22 % 4 = 2) gets two '=' signs. A length of 1 mod 4 cannot
            // come from whole bytes, so it is rejected.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 0: break;
                default:
                    logger?.Log("Bad base64url length", "length", s.Length);
                    return null;
            }
            return Convert.FromBase64String(s);
        }

        private static byte[] EncodeEcdsaDer(byte[] r, byte[] s)
        {
            // Both halves become minimal positive INTEGERs of 1 to 33 bytes each, so contentLen is
            // at most 70 and the short length form applies.
            var R = NormalizeInteger(r);
            var S = NormalizeInteger(s);

            // SEQUENCE { INTEGER r, INTEGER s }
            int contentLen = 2 + R.Length + 2 + S.Length;
            var der = new byte[2 + (contentLen >= 128 ? 2 : 1) + contentLen];
            int o2 = 0;
            der[o2++] = 0x30; // SEQUENCE
            if (contentLen < 128) der[o2++] = (byte)contentLen;
            else { der[o2++] = 0x81; der[o2++] = (byte)contentLen; }

            der[o2++] = 0x02; der[o2++] = (byte)R.Length; Buffer.BlockCopy(R, 0, der, o2, R.Length); o2 += R.Length;
            der[o2++] = 0x02; der[o2++] = (byte)S.Length; Buffer.BlockCopy(S, 0, der, o2, S.Length); o2 += S.Length;

            return der;
        }

        // Ensure positive INTEGER by stripping leading zeros and adding 0x00 if MSB set.
        private static byte[] NormalizeInteger(byte[] v)
        {
            // The scan stops one byte before the end, so an all-zero value keeps a single 0 byte.
            // For example, 00 00 9A followed by 29 bytes skips two zeros, finds the high bit of
            // 0x9A set, and returns 31 bytes: 0x00, 0x9A and the 29 bytes after it.
            int i = 0; while (i < v.Length - 1 && v[i] == 0) i++;
            bool needsLeadingZero = (v[i] & 0x80) != 0;
            var o = new byte[v.Length - i + (needsLeadingZero ? 1 : 0)];
            if (needsLeadingZero) o[0] = 0x00;
            Buffer.BlockCopy(v, i, o, needsLeadingZero ? 1 : 0, v.Length - i);
            return o;
        }
    }
}
