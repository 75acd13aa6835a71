using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Kea.Shared
{
    /// <summary>
    /// File format: an unencrypted magic header followed by AES ciphertext, optionally wrapped in
    /// DPAPI. Readers also accept unwrapped plain text.
    /// </summary>
    public class SimpleFileProtection
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("AES_KEY_PLACEHOLDER_0123456789AB");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");

        /// <summary>
        /// Written unencrypted so a reader can recognise an AES file without trying to decrypt it.
        /// </summary>
        private static readonly byte[] MagicHeader = { 0xEF, 0xBB, 0xBF, 0x45, 0x4E, 0x43 };// "ENC"

        // Writes magic header + AES-encrypted content
        // If useDpapi is true, the whole file is additionally wrapped in DPAPI current-user scope.
        public static void WriteProtectedFile(string path, string content, bool useDpapi = false)
        {
            byte[] aesBytes;
            using (var ms = new MemoryStream())
            {
                using (var aes = new AesManaged())
                {
                    // DecryptAES must use the same Key and IV. AES accepts 16-, 24- or 32-byte
                    // keys and needs a 16-byte IV.
                    aes.Key = Key;
                    aes.IV = IV;

                    // First write magic header (not encrypted)
                    ms.Write(MagicHeader, 0, MagicHeader.Length);

                    // Now encrypt the actual content
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        // Disposing the writer flushes the final padded block into ms. ToArray
                        // still works after the CryptoStream closes ms.
                        sw.Write(content);
                    }
                }
                aesBytes = ms.ToArray();
            }

            // Only the same Windows user can unwrap the result.
            if (useDpapi)
            {
                // Wrap the AES file in DPAPI current-user protection (non-portable)
                aesBytes = ProtectedData.Protect(aesBytes, null, DataProtectionScope.CurrentUser);
            }

            File.WriteAllBytes(path, aesBytes);
        }

        // Reads file: if it has magic -> decrypt AES; otherwise:
        // 1. try DPAPI current-user unprotect, then decrypt; 2. if that fails, return plaintext
        public static string ReadProtectedFile(string path)
        {
            // A missing file gives null, which callers can tell apart from an empty file.
            if (!File.Exists(path)) return null;

            byte[] fileBytes = File.ReadAllBytes(path);

            // Case 1: AES magic present
            if (fileBytes.Length >= MagicHeader.Length && HeaderMatches(fileBytes))
            {
                // Checked before DPAPI, so unwrapped AES files skip the Unprotect attempt.
                return DecryptAES(fileBytes);
            }

            // Case 2: no magic -> could be DPAPI-protected or plaintext
            byte[] afterDpapi = null;
            // Only a CryptographicException means the data is not DPAPI-wrapped; any other
            // exception propagates.
            try
            {
                afterDpapi = ProtectedData.Unprotect(fileBytes, null, DataProtectionScope.CurrentUser);
                // If after unprotect we find magic, decrypt AES
                if (afterDpapi.Length >= MagicHeader.Length && HeaderMatches(afterDpapi))
                {
                    return DecryptAES(afterDpapi);
                }
                // If the DPAPI-protected file wraps plaintext, just return that
                return Encoding.UTF8.GetString(afterDpapi);
            }
            catch (CryptographicException)
            {
                // No DPAPI protection -> treat as plaintext
            }

            // Plain text is read as UTF-8, matching the StreamWriter default used when encrypting.
            return Encoding.UTF8.GetString(fileBytes);
        }

        private static string DecryptAES(byte[] fileBytes)
        {
            // The ciphertext starts right after the header, so those bytes are skipped before
            // decrypting.
            using (var ms = new MemoryStream(fileBytes, MagicHeader.Length, fileBytes.Length - MagicHeader.Length))
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static bool HeaderMatches(byte[] data)
        {
            if (data.Length < MagicHeader.Length) return false;
            for (int i = 0; i < MagicHeader.Length; i++)
            {
                if (data[i] != MagicHeader[i]) return false;
            }
            return true;
        }
    }
}
