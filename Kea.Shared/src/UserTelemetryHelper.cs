/*
 * Builds a telemetry identity triple: a short SHA-256 hash of the OS user name, plus a domain id
 * and display name derived from the machine name when the caller lacks them. When the machine name
 * is empty, the first usable network adapter's physical address stands in for it. Hashing is
 * deterministic, so the same machine gives the same id on every run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;

namespace Kea.Shared
{
    public static class UserTelemetryHelper
    {
        public static Tuple<string, string, string> AddUserAndIncorporateMachineName(bool hasIds, string domainId, string displayName, ILogger logger)
        {
            try
            {
                // Get and hash the current user name
                string currentUser = System.Environment.UserName;
                // Stays null when the user name is blank, so the first tuple item can be null even
                // on success.
                string hashedUser = null;
                if (!string.IsNullOrWhiteSpace(currentUser))
                {
                    hashedUser = GetConsistentHash(currentUser, 8);
                }

                // Get machine name or MAC
                string machineName = System.Environment.MachineName;
                if (string.IsNullOrEmpty(machineName))
                {
                    // fallback to MAC address
                    machineName = GetMacAddress();
                }

                if (!string.IsNullOrEmpty(machineName))
                {
                    // if ids are missing, override their values
                    if (!hasIds || string.IsNullOrEmpty(domainId))
                    {
                        // Replaces any supplied id whenever hasIds is false, not only when
                        // domainId is empty.
                        domainId = GetConsistentHash(machineName, 16);
                    }
                    if (string.IsNullOrEmpty(displayName))
                    {
                       // Uses the raw machine name or adapter address, unhashed.
                       displayName = machineName;
                    }
                }
                return Tuple.Create(hashedUser, domainId, displayName);
            }
            catch (Exception ex)
            {
                logger?.Log("Failed to get user or machine info", ex, "hasIds", hasIds.ToString(), "domainId", domainId ?? "null", "displayName", displayName ?? "null");
                // Callers must handle a null tuple, not just null items.
                return null;
            }
        }

        private static string GetConsistentHash(string input, int length = 16)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha.ComputeHash(bytes);
                // SHA-256 gives 32 bytes, so this yields 64 lowercase hex characters, and Min only
                // clamps lengths above 64; length 8 keeps the first 4 bytes.
                string fullHex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                return fullHex.Substring(0, Math.Min(length, fullHex.Length));
            }
        }

        private static string GetMacAddress()
        {
            try
            {
                // Skips adapters that are down or loopback and adapters with an empty address,
                // returning null if none remain.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            }
            catch
            {
                return null;
            }
        }
    }
}
