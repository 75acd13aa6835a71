/*
 * Detects whether the Windows machine belongs to an Azure AD tenant or an on-premises Active
 * Directory domain, and turns the tenant or domain GUID it finds into a deterministic, anonymised
 * organisation id. TryGetAnonymisedDomainInfo calls TryGetDomainInfo, which runs the probes in a
 * fixed order and keeps the first success: the dsreg API, HKLM Enrollments and CDJ registry keys,
 * dsregcmd output, the HKCU IdentityCRL store, a disabled WMI probe, then LDAP. Each probe fills a
 * Result with a prefixed GUID as UniqueId, a readable label or null as DisplayName, and key=value
 * tags in Extra. IsEnterpriseManaged reads those tags to decide whether an id is made. Uuid5
 * hashes the plugin id with the lower-cased UniqueId, so repeated calls give a stable value and
 * the raw tenant GUID is not returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.DirectoryServices;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace Kea.Shared.Windows
{
    internal static class CompanyDirectoryId
    {
        // The WMI MDM probe is switched off.
        private const bool EnableMdmWmiProbe = false;

        /// <summary>
        /// Shared output of every probe. Extra holds semicolon-separated tags such as
        /// join=device;via=dsreg, which IsEnterpriseManaged matches by substring, so changing tag
        /// text changes which machines receive an OrgId.
        /// </summary>
        public sealed class Result
        {
            public SourceKind Source { get; set; }
            public string UniqueId { get; set; }

            public string DisplayName { get; set; }
            public string Extra { get; set; }

        }
        /// <summary>
        /// Marshal.PtrToStructure copies this sequential layout from the pointer DsRegGetJoinInfo
        /// returns. The two string members are kept as raw pointers and read with PtrToString.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSREG_JOIN_INFO 
        {
            public int joinType;
            public IntPtr pszTenantId;
            public IntPtr pszTenantName;
        }

        /// <summary>
        /// These imports bind dsreg.dll at run time, so a system without the DLL or its exports
        /// makes the dsreg probe return false instead of failing at load.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        private enum DSREG_JOIN_TYPE 
        { 
            DSREG_UNKNOWN = 0,
            DSREG_DEVICE_JOIN=1,
            DSREG_WORKPLACE_JOIN=2
        }
        /// <summary>
        /// Signature for the export found by GetProcAddress. A zero return is treated as success,
        /// and the out pointer must later be released through the free delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int DsRegGetJoinInfoDelegate(string tenantId, out IntPtr ppJoinInfo);
        
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void DsRegFreeJoinInfoDelegate(IntPtr pJoinInfo);
        public enum SourceKind { AzureAd = 0, OnPremAd = 1 }

        /// <summary>
        /// Computes an anonymised organisation id: a UUIDv5 (deterministic) derived from the
        /// plugin id and a stable tenant/domain key, formatted as a lower-case GUID string.
        /// Returns (ok, anonymisedId, displayName, extra) where extra can be used for diagnostics.
        /// </summary>
        public static Tuple<bool, string, string, string> TryGetAnonymisedDomainInfo(Guid pluginId)
        {
            Result r;
            // If every probe fails, the result is (false, null, null, null). A success with no
            // OrgId still returns true, so callers can show the display name.
            if (!TryGetDomainInfo(out r))
                return Tuple.Create(false, (string)null, (string)null, (string)null);

            var displayName = r.DisplayName;   // DNS or flat name (no AzureAD+ prefix)
            var extra = r.Extra;

            // Only results tagged as device-joined, enrollment, CDJ or MDM, plus on-premises
            // domains, get an id. For example, Extra "join=registered;via=hkcu" returns true with
            // a null id.
            if (!IsEnterpriseManaged(r))
            {
                // Consumer/Workplace → no OrgId
                return Tuple.Create(true, (string)null, displayName, extra);
            }

            // Build a stable input string for UUIDv5
            string basisKey = (r.UniqueId ?? string.Empty).Trim().ToLowerInvariant();
            // UniqueId is trimmed and lower-cased before hashing, so case differences in the GUID
            // text never change the id. Each probe here sets a prefixed UniqueId, so this branch
            // only guards a Result without one.
            if (basisKey.Length == 0)
            {
                // No stable anchor available → don't fabricate an OrgId
                return Tuple.Create(true, (string)null, displayName, extra);
            }

            // Deterministic 128-bit, RFC 4122–shaped value (version 5)
            Guid v5 = Uuid5(pluginId, "kea-orgid-v1|" + basisKey);

            // The "kea-orgid-v1|" prefix is part of the hashed name, so changing it or the plugin
            // id gives a different id for the same tenant. Format D yields 32 hex digits in
            // hyphenated 8-4-4-4-12 groups.
            string anonLevel = v5.ToString("D").ToLowerInvariant();

            return Tuple.Create(true, anonLevel, displayName, extra);
        }
        // Cheap DNS-like check: labels + dot + TLD, no spaces
        private static bool IsDnsLike(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            // Requires at least two labels. Each label is 1-63 characters and starts and ends
            // alphanumeric, the last label is 2-63 alphanumerics, and the whole name is at most
            // 253 characters. For example, "example.com" passes, while "example" and "my host.com"
            // fail.
            if (!s.Contains(".")) return false;

            // very small, cheap validator
            return Regex.IsMatch(
                s,
                @"^(?=.{1,253}$)([A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z0-9]{2,63}$",
                RegexOptions.IgnoreCase);
        }

        // Guard: don’t emit the machine name as a “tenant” label
        private static string SanitizeTenantLabel(string tenantDisplay)
        {
            if (string.IsNullOrWhiteSpace(tenantDisplay)) return null;
            var s = tenantDisplay.Trim();
            // A tenant name equal to the local computer name (ignoring case) gives null rather
            // than a misleading label.
            if (s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return null;
            return s;
        }

        // Choose best display name for Azure AD device:
        // 1) UPN subdomain (e.g. "example.com") from joined user label (if real DNS)
        // 2) MDM ProviderID FQDN (e.g. "enrollment.manage.microsoft.com") if DNS-like
        // 3) Sanitized TenantName ONLY if not machine name
        // 4) null → caller falls back to tenant-unique ID
        private static string ChooseAzureAdDisplayName(
            Guid tenantId,
            string dsregTenantName,
            string upnDomain,
            string providerFqdn)
        {
            // The first DNS-like candidate wins, with the UPN domain checked before the provider
            // FQDN; both are lower-cased. A tenant name is returned trimmed with its case kept.
            if (IsDnsLike(upnDomain))
                return upnDomain.ToLowerInvariant();

            if (IsDnsLike(providerFqdn))
                return providerFqdn.ToLowerInvariant();

            var tenantLabel = SanitizeTenantLabel(dsregTenantName);
            if (tenantLabel != null)
                return tenantLabel;

            return null; // no readable org label available
        }


        private static bool IsEnterpriseManaged(Result r)
        {
            if (r == null) return false;
            if (r.Source == SourceKind.OnPremAd) return true;

            if (r.Source == SourceKind.AzureAd)
            {
                // Tags are matched case-insensitively as substrings. Among the probes here, dsreg
                // device join, dsregcmd, Enrollments and CDJ pass, while dsreg workplace join and
                // the IdentityCRL result (via=hkcu) do not.
                var ex = (r.Extra ?? "").ToLowerInvariant();

                // 1) Entra joined devices
                if (ex.Contains("join=device")) return true;

                // 2) Entra from enrollment evidence (Enrollments/CDJ/MDM)
                if (ex.Contains("via=enroll")) return true;
                if (ex.Contains("via=cdj")) return true;
                if (ex.Contains("via=mdm")) return true;

                // 3) Anything else is not treated as enterprise.
                return false;
            }

            return false;
        }


        // --- Single entry: tries all methods; never throws -------------------------
        private static bool TryGetDomainInfo(out Result result)
        {
            result = null;

            // The order sets precedence: if any Azure AD probe succeeds, that tenant is reported
            // even when the machine is also in an on-premises domain. Each probe catches its own
            // exceptions, so one failing probe never stops the later ones.
            if (TryGetAzureAdViaDsregApi(out Result r)) { result = r; return true; }
            if (TryGetAzureAdViaRegistry(out r)) { result = r; return true; }
            if (TryGetAzureAdViaDsregCmd(out r)) { result = r; return true; }
            if (TryGetAzureAdViaIdentityCrl(out r)) { result = r; return true; }
            if (TryGetAzureAdViaMdmWmi(out r)) { result = r; return true; }
            if (TryGetOnPremAd(out Result adr)) { result = adr; return true; }

            return false; // unknown but never throws
        }

        // UUIDv5: SHA1(namespace|name) → set version & variant bits
        private static Guid Uuid5(Guid namespaceId, string name)
        {
            // The namespace GUID is converted to RFC 4122 big-endian byte order, because UUIDv5
            // hashes the namespace bytes followed by the UTF-8 name bytes.
            byte[] nsBytes = GuidToBigEndian(namespaceId);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] hash;

            // Prefer SHA-1 for canonical UUIDv5
            try
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    // TransformBlock followed by TransformFinalBlock hashes namespace||name as one
                    // stream, the same input the SHA-256 path builds with Concat.
                    sha1.TransformBlock(nsBytes, 0, nsBytes.Length, null, 0);
                    sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                    hash = sha1.Hash; // 20 bytes; we’ll take first 16
                }
            }
            catch (CryptographicException)
            {
                // FIPS-enabled fallback: compute SHA-256 over (ns||name), take first 16 bytes
                using (SHA256 sha256 = SHA256.Create())
                {
                    // With this fallback the id differs from the SHA-1 result for the same inputs,
                    // so the value depends on which hash the system permits.
                    hash = sha256.ComputeHash(Concat(nsBytes, nameBytes));
                }
            }

            byte[] v5 = new byte[16];
            // Only the first 16 bytes are kept, out of 20 for SHA-1 or 32 for SHA-256.
            Array.Copy(hash, 0, v5, 0, 16);

            // Per RFC 4122:
            // time_hi_and_version: set version = 5 (0101 << 4)
            v5[6] = (byte)((v5[6] & 0x0F) | 0x50);
            // clock_seq_hi_and_reserved: variant = 10xx
            v5[8] = (byte)((v5[8] & 0x3F) | 0x80);

            // Worked example of the masks above: a byte 6 of 0xAB becomes 0x5B (high nibble set to
            // version 5), and a byte 8 of 0xFF becomes 0xBF (top bits set to 10). The bytes are
            // then swapped back so Guid.ToString prints them in RFC order.
            return BigEndianBytesToGuid(v5);
        }

        private static byte[] Concat(byte[] left, byte[] right)
        {
            var output = new byte[left.Length + right.Length];
            Buffer.BlockCopy(left, 0, output, 0, left.Length);
            Buffer.BlockCopy(right, 0, output, left.Length, right.Length);
            return output;
        }

        // Convert .NET Guid to canonical big-endian order per RFC 4122/9562
        private static byte[] GuidToBigEndian(Guid g)
        {
            // Guid.ToByteArray stores the first three fields little-endian. For example, a GUID
            // starting 00112233-4455-6677 yields bytes 33 22 11 00 55 44 77 66, which the reversal
            // below restores to 00 11 22 33 44 55 66 77.
            byte[] b = g.ToByteArray();
            // Layout is little-endian in the first 3 fields:
            // [0..3]  Data1 (uint32 LE)
            // [4..5]  Data2 (uint16 LE)
            // [6..7]  Data3 (uint16 LE)
            // [8..]   Data4 (raw)
            // Reverse to big-endian:
            return new byte[] {
        b[3], b[2], b[1], b[0],  // Data1
        b[5], b[4],              // Data2
        b[7], b[6],              // Data3
        b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] // Data4 unchanged
    };
        }

        /// <summary>
        /// Applies the same swaps in reverse, so BigEndianBytesToGuid(GuidToBigEndian(g)) equals g.
        /// </summary>
        private static Guid BigEndianBytesToGuid(byte[] be)
        {
            // be[] is big-endian as above; convert back to little-endian for .NET Guid
            return new Guid(new byte[] {
        be[3], be[2], be[1], be[0],           // Data1
        be[5], be[4],                          // Data2
        be[7], be[6],                          // Data3
        be[8], be[9], be[10], be[11], be[12], be[13], be[14], be[15] // Data4
    });
        }

        // --- ACTIVE DETECTION -------------------------------------------------------

        // (A) Azure AD via DsRegGetJoinInfo (runtime P/Invoke; health-safe)
        private static bool TryGetAzureAdViaDsregApi(out Result result)
        {
            result = null;
            IntPtr hModule = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;

            try
            {
                // Every return after this point passes through finally, which releases the join
                // info if any was returned and frees the module handle.
                hModule = LoadLibrary("dsreg.dll");
                if (hModule == IntPtr.Zero)
                    return false;

                IntPtr pGet = GetProcAddress(hModule, "DsRegGetJoinInfo");
                IntPtr pFree = GetProcAddress(hModule, "DsRegFreeJoinInfo");
                if (pGet == IntPtr.Zero || pFree == IntPtr.Zero)
                    return false;

                var get = (DsRegGetJoinInfoDelegate)Marshal.GetDelegateForFunctionPointer(pGet, typeof(DsRegGetJoinInfoDelegate));
                var free = (DsRegFreeJoinInfoDelegate)Marshal.GetDelegateForFunctionPointer(pFree, typeof(DsRegFreeJoinInfoDelegate));

                // Any non-zero HRESULT or a null pointer counts as a miss, so the next probe in
                // TryGetDomainInfo runs.
                int hr = get(null, out pInfo);
                if (hr != 0 || pInfo == IntPtr.Zero)
                    return false;

                var info = (DSREG_JOIN_INFO)Marshal.PtrToStructure(pInfo, typeof(DSREG_JOIN_INFO));
                // Join type 0 means not joined. Type 1 is reported as device; any other value is
                // reported as workplace.
                if (info.joinType == (int)DSREG_JOIN_TYPE.DSREG_UNKNOWN)
                    return false;

                string tidStr = PtrToString(info.pszTenantId);
                string tname = PtrToString(info.pszTenantName);

                Guid tid;
                // A null tenant-id pointer reads as an empty string, which fails TryParse and ends
                // this probe.
                if (!Guid.TryParse(tidStr, out tid))
                    return false;

                string flavor = (info.joinType == (int)DSREG_JOIN_TYPE.DSREG_DEVICE_JOIN) ? "device" : "workplace";

                // Enrich display with UPN (non-MDM) or MDM FQDN (filtered)
                string upn = GetUpnDomainFromIdentityCrl();               // e.g. "contoso.com"
                // Both lookups return null on any failure, so the display name may be null while
                // the probe still succeeds.
                string provider = GetProviderForTenant(tid);              // e.g. "contoso.com" or "enrollment.manage.microsoft.com" → filtered

                string disp = ChooseAzureAdDisplayName(tid, tname, upn, provider);


                // UniqueId is keyed on the tenant GUID, so for a given plugin every machine in one
                // tenant hashes to the same OrgId.
                result = new Result
                {
                    Source = SourceKind.AzureAd,
                    UniqueId = "azuread:tenant:" + tid.ToString("D"),
                    DisplayName = disp,                       // may be null
                    Extra = "join=" + flavor + ";via=dsreg"
                };

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The free export is looked up again because the delegates from the try block are
                // out of scope here. pInfo is set by the get call, so the join info is released
                // whether the probe returned true or false.
                if (pInfo != IntPtr.Zero)
                {
                    try
                    {
                        if (hModule != IntPtr.Zero)
                        {
                            IntPtr pFree2 = GetProcAddress(hModule, "DsRegFreeJoinInfo");
                            if (pFree2 != IntPtr.Zero)
                            {
                                var free2 = (DsRegFreeJoinInfoDelegate)Marshal.GetDelegateForFunctionPointer(pFree2, typeof(DsRegFreeJoinInfoDelegate));
                                free2(pInfo);
                            }
                        }
                    }
                    catch { /* ignore free errors */ }
                }
                if (hModule != IntPtr.Zero) FreeLibrary(hModule);
            }
        }

        // IntPtr.Zero-safe UTF-16 reader for P/Invoke strings
        private static string PtrToString(IntPtr p)
        {
            // Returning empty instead of null lets Guid.TryParse and string use proceed without
            // null checks.
            return (p == IntPtr.Zero) ? string.Empty : (Marshal.PtrToStringUni(p) ?? string.Empty);
        }

        // (B) Azure AD via dsregcmd /status (child process + 64-bit redirection avoidance)
        private static bool TryGetAzureAdViaDsregCmd(out Result result)
        {
            result = null;
            try
            {
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string system32 = Path.Combine(windowsDir, "System32");
                string sysnative = Path.Combine(windowsDir, "Sysnative"); // visible from 32-bit process
                // In a 32-bit process on 64-bit Windows, System32 is redirected to SysWOW64;
                // Sysnative reaches the real System32. If that path does not exist, as on 32-bit
                // Windows, the plain System32 path is tried.
                string pick = Environment.Is64BitProcess ? system32 : sysnative;
                string dsreg = Path.Combine(pick, "dsregcmd.exe");
                if (!File.Exists(dsreg))
                    dsreg = Path.Combine(windowsDir, "System32", "dsregcmd.exe");
                if (!File.Exists(dsreg))
                    return false;

                var psi = new ProcessStartInfo(dsreg, "/status")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false,
                    CreateNoWindow = true
                };

                string output;
                using (var p = Process.Start(psi))
                {
                    // Output is read to the end before waiting, so a full pipe cannot stall the
                    // child. The 5-second wait then bounds only the exit, with a kill attempted on
                    // timeout.
                    output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(5000))
                    {
                        try { p.Kill(); } catch { }
                    }
                }
                if (string.IsNullOrWhiteSpace(output))
                    return false;

                // Tolerate leading spaces or "| " prefixes; accept YES/NO variants
                bool HasYes(string key)
                {
                    // Multiline, case-insensitive match of a line such as "   | AzureAdJoined :
                    // YES", allowing leading spaces or pipes; the key is regex-escaped.
                    return Regex.IsMatch(
                        output,
                        @"(?mi)^[\s\|]*" + Regex.Escape(key) + @"\s*:\s*YES\s*$");
                }
                // Only YES counts. A 36-character DeviceId line must also be present, though its
                // value is not stored.
                if (!HasYes("AzureAdJoined")) return false;

                var mDevId = Regex.Match(output, @"(?mi)^[\s\|]*DeviceId\s*:\s*([0-9a-fA-F-]{36})\s*$");
                if (!mDevId.Success) return false;

                var mTenant = Regex.Match(output, @"(?mi)^[\s\|]*TenantId\s*:\s*([0-9a-fA-F-]{36})\s*$");
                Guid tenantId;
                // The TenantId line supplies the GUID used as the anchor; TenantName is optional
                // and trimmed.
                if (!mTenant.Success || !Guid.TryParse(mTenant.Groups[1].Value, out tenantId))
                    return false;

                string tenantName = null;
                var mName = Regex.Match(output, @"(?mi)^[\s\|]*TenantName\s*:\s*(.+?)\s*$");
                if (mName.Success) tenantName = mName.Groups[1].Value.Trim();

                // Enrichment via UPN or MDM ProviderID
                string upn = GetUpnDomainFromIdentityCrl();
                string provider = GetProviderForTenant(tenantId);

                string disp = ChooseAzureAdDisplayName(tenantId, tenantName, upn, provider);

                // Extra is fixed to join=device because AzureAdJoined was YES, which makes this
                // result enterprise-managed.
                result = new Result
                {
                    Source = SourceKind.AzureAd,
                    UniqueId = "azuread:tenant:" + tenantId.ToString("D"),
                    DisplayName = disp,
                    Extra = "join=device;via=dsregcmd"
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the HKLM Enrollments subkeys for one whose tenant value parses to the given GUID,
        /// and returns its normalized ProviderID. A matching key with an unusable ProviderID is
        /// skipped and the scan continues. The view follows OS bitness, so a 32-bit process reads
        /// the 64-bit hive.
        /// </summary>
        private static string GetProviderForTenant(Guid tid)
        {
            try
            {
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var enr = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                {
                    if (enr == null) return null;
                    foreach (var name in enr.GetSubKeyNames())
                    {
                        using (var k = enr.OpenSubKey(name))
                        {
                            if (k == null) continue;
                            // Three value names are tried in order; a value stored with a
                            // non-string type reads as null and falls through to the next.
                            var aadTidStr = (k.GetValue("AADTenantID") as string)
                                         ?? (k.GetValue("TenantId") as string)
                                         ?? (k.GetValue("TenantID") as string);
                            Guid aadTid;
                            if (!Guid.TryParse(aadTidStr, out aadTid) || aadTid != tid) continue;

                            var provider = k.GetValue("ProviderID") as string;
                            provider = NormalizeProvider(provider);
                            if (!string.IsNullOrWhiteSpace(provider))
                                return provider;
                        }
                    }
                }
            }
            catch { /* ignore */ }
            return null;
        }


        private static string NormalizeProvider(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider)) return null;
            var trimmed = provider.Trim();

            // Fixed generic provider names are rejected outright. For example, "MS DM Server"
            // gives null, while "mdm.example.org" passes the DNS check below and is returned
            // lower-cased.
            if (trimmed.Equals("Microsoft Device Management", StringComparison.OrdinalIgnoreCase))
                return null;
            if (trimmed.Equals("MS DM Server", StringComparison.OrdinalIgnoreCase))
                return null;
            if (trimmed.Equals("MS DM Server Production", StringComparison.OrdinalIgnoreCase))
                return null;

            if (!trimmed.Contains(".")) return null;

            // Same pattern as IsDnsLike.
            if (!Regex.IsMatch(
                    trimmed,
                    @"^(?=.{1,253}$)([A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z0-9]{2,63}$",
                    RegexOptions.IgnoreCase))
                return null;

            return trimmed.ToLowerInvariant();
        }



        // (C) Azure AD via HKLM Enrollments/* (64/32-bit hive selection; join=unknown)
        private static bool TryGetAzureAdViaRegistry(out Result result)
        {
            result = null;
            try
            {
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // Enrollments/*
                    using (var enr = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                    {
                        if (enr != null)
                        {
                            // The first subkey with a parseable tenant GUID wins, in
                            // GetSubKeyNames order, whichever tenant that is.
                            foreach (var name in enr.GetSubKeyNames())
                            {
                                using (var k = enr.OpenSubKey(name))
                                {
                                    if (k == null) continue;

                                    // Unlike GetProviderForTenant, this lookup also tries the
                                    // "aadtenantid" name.
                                    var tid = k.GetValue("AADTenantID") as string
                                           ?? k.GetValue("TenantId") as string
                                           ?? k.GetValue("TenantID") as string
                                           ?? k.GetValue("aadtenantid") as string;

                                    Guid g;
                                    if (!Guid.TryParse(tid, out g)) continue;

                                    string provider = k.GetValue("ProviderID") as string;
                                    provider = NormalizeProvider(provider);
                                    string upn = GetUpnDomainFromIdentityCrl(); // “workplace join”, join=unknown
                                    // No tenant name is passed, so the label comes only from the
                                    // UPN domain or the provider FQDN, and is otherwise null.
                                    string disp = ChooseAzureAdDisplayName(g, null, upn, provider);

                                    result = new Result
                                    {
                                        Source = SourceKind.AzureAd,
                                        UniqueId = "azuread:tenant:" + g.ToString("D"),
                                        DisplayName = disp,
                                        Extra = "join=unknown;via=enroll"
                                    };


                                    return true;
                                }
                            }
                        }
                    }

                    // CDJ\AAD (fallback TenantId/TenantDisplayName for split-brain)
                    using (var cdj = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CDJ\AAD"))
                    {
                        // Reached only when Enrollments is missing or holds no subkey with a
                        // tenant GUID. The display name here passes only the machine-name filter,
                        // not the DNS check.
                        if (cdj != null)
                        {
                            Guid g;
                            var tid = cdj.GetValue("TenantId") as string;
                            if (Guid.TryParse(tid, out g))
                            {
                                var tname = cdj.GetValue("TenantDisplayName") as string;
                                result = new Result
                                {
                                    Source = SourceKind.AzureAd,
                                    UniqueId = "azuread:tenant:" + g.ToString("D"),
                                    DisplayName = SanitizeTenantLabel(tname),
                                    Extra = "join=unknown;via=cdj"
                                };
                                return true;
                            }
                        }
                    }
                }
            }
            catch { /* ignore */ }

            return false;
        }

        // (D) Azure AD via HKCU IdentityCRL → extract tenant GUID from issuer
        private static bool TryGetAzureAdViaIdentityCrl(out Result result)
        {
            result = null;
            try
            {
                const string BASE = @"Software\Microsoft\IdentityCRL\StoredIdentities";
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var stored = baseKey.OpenSubKey(BASE))
                {
                    if (stored == null) return false;

                    // Reads the current user's hive, so the result depends on who runs the
                    // process. The first account whose Authority or Issuer has a GUID after a
                    // known sign-in host wins.
                    foreach (var name in stored.GetSubKeyNames())
                    {
                        // sub-key is typically the email that signed in
                        using (var account = stored.OpenSubKey(name))
                        {
                            if (account == null) continue;

                            // Pull TenantId from subtree
                            var issuerObj = account.GetValue("Authority") as string
                                         ?? account.GetValue("Issuer") as string;
                            if (string.IsNullOrEmpty(issuerObj)) continue;

                            // For example, ".../login.microsoftonline.com/<36-char GUID>/..."
                            // yields that GUID; issuers from other hosts are skipped.
                            var m = Regex.Match(issuerObj, "(?:login\\.microsoftonline\\.com|login\\.windows\\.net|sts\\.windows\\.net)/([0-9a-fA-F\\-]{36})", RegexOptions.IgnoreCase);
                            Guid g;
                            if (!m.Success || !Guid.TryParse(m.Groups[1].Value, out g)) continue;

                            // Prefer UPN domain as friendly name
                            string friendly = null;
                            int at = name.IndexOf('@');
                            if (at > 0) friendly = name.Substring(at + 1);

                            // join=registered;via=hkcu matches none of IsEnterpriseManaged's tags,
                            // so this result yields a display name but no OrgId.
                            result = new Result
                            {
                                Source = SourceKind.AzureAd,
                                UniqueId = "azuread:tenant:" + g.ToString("D"),
                                DisplayName = string.IsNullOrWhiteSpace(friendly) ? null : friendly,
                                Extra = "join=registered;via=hkcu"
                            };
                            return true;
                        }
                    }
                }
            }
            catch { /* ignore */ }

            return false;
        }


        // Current user UPN domain (e.g., contoso.com). Cheap HKCU read; no P/Invoke.
        private static string GetUpnDomainFromIdentityCrl()
        {
            try
            {
                const string BASE = @"Software\Microsoft\IdentityCRL\StoredIdentities";
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var stored = hkcu.OpenSubKey(BASE))
                {
                    if (stored == null) return null;
                    // Returns the domain of the first subkey name that has @ after its first
                    // character, without a DNS check; ChooseAzureAdDisplayName applies that check.
                    foreach (var name in stored.GetSubKeyNames())
                    {
                        int at = name.IndexOf('@');
                        if (at > 0) return name.Substring(at + 1);
                    }
                }
            }
            catch { /* ignore */ }
            return null;
        }

        /// <summary>
        /// True when HKLM Enrollments exists and has at least one subkey; any registry error gives
        /// false.
        /// </summary>
        private static bool ShouldTryMdmWmi()
        {
            try
            {
                var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var enr = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                    return enr != null && enr.GetSubKeyNames().Length > 0;
            }
            catch { return false; }
        }

        // (E) Azure AD enrollment info via WMI MDM; the probe is switched off
        private static bool TryGetAzureAdViaMdmWmi(out Result result)
        {
            result = null;
            return false;
        }

        // (F) On-prem AD via Rootless LDAP (no System.DirectoryServices.Protocols)
        private static bool TryGetOnPremAd(out Result result)
        {
            result = null;
            DirectoryEntry root = null, ncEntry = null;
            try
            {
                // Bind RootDSE first
                root = new DirectoryEntry("LDAP://RootDSE");
                // defaultNamingContext is the domain DN, such as DC=corp,DC=example,DC=com. An
                // empty value ends the probe.
                string ncDn = root.Properties["defaultNamingContext"].Value as string;
                if (string.IsNullOrEmpty(ncDn)) return false;

                // Bind domain NC (leave to DC/RootDSE)
                ncEntry = new DirectoryEntry("LDAP://" + ncDn);

                // objectGUID is the real domain GUID (not the CSP OrgId)
                byte[] guidBytes = (byte[])ncEntry.Properties["objectGUID"].Value;
                // A missing or wrongly sized objectGUID throws inside the try and makes the probe
                // return false.
                var domGuid = new Guid(guidBytes);

                // objectSid is read but not converted
                byte[] sidBytes = (byte[])ncEntry.Properties["objectSid"].Value;

                // Also collect a display-friendly DNS name
                var dnsName = DnToDns(ncDn);

                // OnPremAd results always count as enterprise-managed and carry a non-empty
                // UniqueId, so a machine that reaches this point gets an OrgId.
                result = new Result
                {
                    Source = SourceKind.OnPremAd,
                    UniqueId = "ad:domain-guid:" + domGuid.ToString("D"),
                    DisplayName = string.IsNullOrWhiteSpace(dnsName) ? null : dnsName,
                    Extra = "via=ldap"
                };

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Disposed in reverse order of creation; either may still be null if binding
                // failed early.
                if (ncEntry != null) ncEntry.Dispose();
                if (root != null) root.Dispose();
            }
        }

        // Simple DC=a,DC=b,DC=com → a.b.com
        private static string DnToDns(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn)) return string.Empty;
            var parts = dn.Split(',');
            var labels = new List<string>();
            // Non-DC components are skipped, so "CN=x,DC=a,DC=b" gives "a.b". A component with
            // more than one '=' is also skipped. A DN with no DC parts gives an empty string,
            // which the caller turns into null.
            foreach (var p in parts)
            {
                var kv = p.Split('=');
                if (kv.Length == 2 && string.Equals(kv[0].Trim(), "DC", StringComparison.OrdinalIgnoreCase))
                    labels.Add(kv[1].Trim());
            }
            return labels.Count > 0 ? string.Join(".", labels.ToArray()) : string.Empty;
        }

    }
}
