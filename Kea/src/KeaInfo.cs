/*
 * Sets up the plug-in's identity values and, at start-up, anonymised user and domain identifiers
 * plus remotely signed policy data. SetUpInfo fills DomainHash, DomainName and UserHash from a
 * directory probe, falling back to hashes of the local user and machine names. ValidatePlugIn then
 * loads two embedded public keys and runs the phase, link and enterprise-platform fetches
 * concurrently. Each fetch downloads text through Helper.GetStringFromEndpoint and uses it only if
 * JwsVerifier returns a non-empty payload. The platform fetch reads DomainHash, so SetUpInfo must
 * run first or that fetch is skipped; results land in static fields that this class shares
 * process-wide without any locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;
using Kea.Shared.Windows;
using Newtonsoft.Json;

namespace Kea
{
    /// <summary>
    /// Every member is static, so the values below act as process-wide state rather than
    /// per-instance data.
    /// </summary>
    public class KeaInfo
    {
        internal static List<ProviderSettings> sharedProviderSettings;

        // These IDs identify the user and domain when paid features are checked against the back-end
        //--------
        // User + Domain Hash
        internal static string DomainHash = "";
        /// <summary>
        /// Human-readable form of the domain; SetUpInfo may append extra probe text in parentheses,
        /// and it falls back to the raw machine name.
        /// </summary>
        internal static string DomainName = "";
        /// <summary>
        /// First 8 lowercase hex characters of the SHA-256 of the local user name, set by
        /// SetUpInfo; it stays empty if that name is blank.
        /// </summary>
        internal static string UserHash = "";
        //--------

        // Kea plug-in info
        public static Guid PluginId = new Guid("49f4f150-c651-4193-8c9e-8198bfc52e62");
        /// <summary>
        /// Only the suffix matters to GetSupportedPhases: it selects which flag of the phases
        /// document is read ("alpha", "beta" or "production").
        /// </summary>
        public static string PluginVersion = "0.0.15-alpha";
        public static string PluginName = "Kea";
        public static string PluginAuthorName = "Jordan Ellery";
        public static string PluginAuthorContact = "jordan@plugin-author.example";

        public static string PluginDescription = "Create, describe and modify C# and Python scripts using AI directly within the Grasshopper interface";

        internal static string KeaAppInsightsConnStr = "InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://australiaeast-1.in.applicationinsights.azure.com/;LiveEndpoint=https://australiaeast.livediagnostics.monitor.azure.com/;ApplicationId=<application-id>";

        // These policies control the rendering of UI elements and allow phased releases
        internal static readonly string supportedPhasesUrl = "https://feature-storage.example/kea-feature-check/phases.jws";

        // These policies control the welcome to KEA (components panel) and the UI links available within kea.
        internal static readonly string linksUrl = "https://feature-storage.example/kea-feature-check/links.jws";

        /// <summary>
        /// GetSupportedEnterprisePlatformInfo trims a trailing slash before appending
        /// "/{DomainHash}.jws", so the slash here does not double up.
        /// </summary>
        internal static readonly string enterprisePlatformsForUserBaseUrl = "https://feature-storage.example/kea-feature-check/v1/";

        /// <summary>
        /// These are defaults; ValidatePlugIn passes each verified remote link to Upsert on this
        /// same dictionary, so the remote set is merged over these entries.
        /// </summary>
        internal static readonly Dictionary<string, string> Links = new()
        {
            { "Documentation", "https://kea-docs.example/wiki" },
            { "Telemetry information", "https://kea-docs.example/wiki" }
        };

        // Enterprise only: path to the shared settings, taken from the enterprise platform info
        internal static string sharedSettingsPath = null;
        /// <summary>
        /// Maps a permitted platform name to its accepted relay URLs, or to null when the platform
        /// is permitted but has no usable relay. It starts non-null with the default comparer, so
        /// key matching stays case-sensitive unless the field is first reset to null.
        /// </summary>
        internal static Dictionary<string, List<string>> PermittedEnterprisePlatformInfo = new();

        /// <summary>
        /// Returns the flag for this build's release stage. Every failure path (no body, rejected
        /// signature, missing key, exception) yields false, so the stage is treated as unsupported
        /// by default.
        /// </summary>
        internal static async Task<bool> GetSupportedPhases(object phasesKey, int perCallTimeoutMs, ILogger logger)
        {
            try
            {
                var pluginVersion = PluginVersion;
                string versionStr;
                // Maps the version to a stage key, for example "1.2.0-beta" gives "beta" and
                // "1.2.0" gives "production"; "0.0.0" is grouped with alpha builds.
                if(pluginVersion == "0.0.0")
                {
                    versionStr = "alpha"; // <-- for dev-only
                }
                else if(pluginVersion.EndsWith("alpha"))
                {
                    versionStr = "alpha";
                }
                else if(pluginVersion.EndsWith("beta"))
                {
                    versionStr = "beta";
                }
                else
                {
                    versionStr = "production";
                }

                var json = await Helper.GetStringFromEndpoint(
                                    url: supportedPhasesUrl,
                                    logger: logger,
                                    actionDescription: $"determine if {versionStr} is supported", 
                                    timeoutMs: perCallTimeoutMs
                                    );

                // Null means a network or unexpected error, and empty means a 404/403/401
                // response; both count as unsupported.
                if(string.IsNullOrEmpty(json))
                {
                    return false;
                }
                
                // The payload is used only if verification against the phases key produces
                // non-empty JSON; anything else is rejected here.
                var verifiedPhasesJson = JwsVerifier.VerifyCheckExpAndGetJson(json, phasesKey, logger);
                if(string.IsNullOrEmpty(verifiedPhasesJson))
                {
                    logger?.Log("Supported phases for user payload is empty after JWS verification",
                        "url", supportedPhasesUrl,
                        "versionStr", versionStr);
                    return false;
                }

                // A stage missing from Flags counts as unsupported, for example flags {"alpha":
                // true} with versionStr "beta" gives false.
                var phases = verifiedPhasesJson.Deserialise<PhaseFlagsDoc>()?.Flags;
                if (phases is null || !phases.ContainsKey(versionStr))
                {
                    return false;
                }
                return phases[versionStr];
            }
            catch(Exception ex)
            {
                logger?.Log("Error accessing/decoding supported phases or platforms", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when all three identifiers end up non-empty. The static fields are
        /// still overwritten with whatever partial values were found.
        /// </summary>
        internal static async Task<bool> SetUpInfo(ILogger logger)
        {
            try
            {
                // 2) Off-main-thread domain read first (prevents login dialog)
                var domainProbe = await Task.Run(() => CompanyDirectoryId.TryGetAnonymisedDomainInfo(PluginId));
                // A null probe or a false Item1 both make hasIds false, which lets the
                // machine-name fallback supply the domain values.
                bool hasIds = domainProbe?.Item1 == true;

                // these are server-state; do not hijack local IDs
                DomainHash = (hasIds && !string.IsNullOrEmpty(domainProbe!.Item2)) ? domainProbe.Item2 : null;
                // Probe values are kept only when hasIds is true; otherwise the fields are nulled
                // so AddUserAndIncorporateMachineName can fill them.
                DomainName = (hasIds && !string.IsNullOrEmpty(domainProbe!.Item3)) ? domainProbe.Item3 : null;
                // Item4 is appended later in parentheses to the display name, for example name
                // "host" and extra "x" give "host (x)".
                string extra = domainProbe!.Item4;

                // 3) Build stable user/machine QUID
                var userMachineData = await Task.Run(() => AddUserAndIncorporateMachineName(hasIds, DomainHash, DomainName, logger));

                // 4) Weave UserHash; optionally let QUID correct domain/display if missing
                if (!string.IsNullOrEmpty(userMachineData?.Item1)) UserHash = userMachineData.Item1;
                // Item2 returns the probe's hash unchanged when one was present, and otherwise
                // returns the machine-name hash. A real domain hash is therefore never replaced by
                // the fallback.
                if (!string.IsNullOrEmpty(userMachineData?.Item2)) DomainHash = userMachineData.Item2;
                // Appends the probe's extra text when it has any. Because Item3 echoes the probe's
                // name when present, this decorates either that name or the machine name.
                if (!string.IsNullOrEmpty(userMachineData?.Item3)) DomainName = string.IsNullOrEmpty(extra) ? userMachineData.Item3 : userMachineData.Item3 + $" ({extra})";

                // 5) Report success/failure
                return !string.IsNullOrEmpty(DomainHash) && !string.IsNullOrEmpty(DomainName) && !string.IsNullOrEmpty(UserHash);
            }
            catch(Exception ex)
            {
                logger?.Log("Error setting up KeaInfo", ex);
            }
            return false;
        }
        
        /// <summary>
        /// Returns only links whose value is a well-formed absolute URI. It returns null rather
        /// than an empty dictionary when nothing survives, so the caller needs only a null check.
        /// </summary>
        internal static async Task<Dictionary<string, string>> GetLinks(
                                                                    object phasesKey,
                                                                    int perCallTimeoutMs,
                                                                    Kea.Shared.ILogger logger)
        {
            try
            {
                var json = await Helper.GetStringFromEndpoint(
                    url: linksUrl,
                    logger: logger,
                    actionDescription: "retrieve links",
                    timeoutMs: perCallTimeoutMs);

                if (string.IsNullOrEmpty(json))
                    return null;

                var verifiedLinksJson = JwsVerifier.VerifyCheckExpAndGetJson(json, phasesKey, logger);
                if (string.IsNullOrEmpty(verifiedLinksJson))
                {
                    logger?.Log("Links payload is empty after JWS verification",
                        "url", linksUrl);
                    return null;
                }

                var result = verifiedLinksJson.Deserialise<Dictionary<string, string>>();
                if (result is { Count: > 0 })
                {
                    var finalLinks = new Dictionary<string, string>();
                    foreach (var kvp in result.ToList())
                    {
                        if (Uri.IsWellFormedUriString(kvp.Value, UriKind.Absolute))
                        {
                            finalLinks.Add(kvp.Key, kvp.Value);
                        }
                    }

                    return finalLinks.Count > 0 ? finalLinks : null;
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error accessing/decoding supported phases or platforms", ex);
            }
            return null;
        }

        /// <summary>
        /// The returned bool is only the phase flag. Links, the shared settings path and permitted
        /// platforms are updated as side effects, and only when every fetch finished without
        /// cancellation.
        /// </summary>
        internal static async Task<bool> ValidatePlugIn(CancellationToken ct, Kea.Shared.ILogger logger)
        {
            // Before this UTC instant, phases are treated as supported without any network call;
            // after it, the signed phases document decides.
            var notAfter = new DateTime(2025, 8, 1, 12, 0, 0, DateTimeKind.Utc);
            var isPhaseSupported = false;

            if (ct.IsCancellationRequested) return false;

            SupportedEnterprisePlatforms enterprisePlatformInfo = null;
            object phasesKeyObj = null, platformsKeyObj = null;

            try
            {
                // Kea.Shared defines this to throw if the executable reference is broken
                Kea.Shared.Helper.GetPluginDirectory();

                // Load the embedded public keys
                var phasesPem    = EmbeddedKeyLoader.ReadPhasesPem();
                // Both keys must load; any failure here returns false before any network request
                // is made.
                var platformsPem = EmbeddedKeyLoader.ReadPlatformsPem();

                var phasesKey = EccPem.LoadEcdsaFromSpkiPem(phasesPem);
                var platformsKey = EccPem.LoadEcdsaFromSpkiPem(platformsPem);

                phasesKeyObj = phasesKey;
                platformsKeyObj = platformsKey;
            }
            catch (Exception ex)
            {
                logger?.Log("Error retrieving user's domain or finding the plugin directory", ex);
                return false;
            }

            // Phases are treated as supported until the cut-off date
            Task<bool> phasesTask = (phasesKeyObj == null)
                                    ? Task.FromResult(false)
                                    : (DateTime.UtcNow < notAfter ? Task.FromResult(true) : GetSupportedPhases(phasesKeyObj, 10_000, logger));

            // The links document is signed with the same key as the phases document.
            Task<Dictionary<string, string>> linksTask = (phasesKeyObj == null)
                                                        ? Task.FromResult<Dictionary<string, string>>(null)
                                                        : GetLinks(phasesKeyObj, 10_000, logger);

            // The platform file is named after DomainHash, so an empty hash (SetUpInfo not run, or
            // no identifier found) skips the fetch and yields null.
            Task<SupportedEnterprisePlatforms> platformsTask = (string.IsNullOrEmpty(DomainHash) || platformsKeyObj == null)
                                    ? Task.FromResult<SupportedEnterprisePlatforms>(null)
                                    : GetSupportedEnterprisePlatformInfo(platformsKeyObj, 10_000, logger);
            // Completes only when the token is cancelled
            var timeout = Task.Delay(Timeout.Infinite, ct);

            // The delay task can only finish through cancellation, so there is no overall time
            // limit beyond each call's 10,000 ms request timeout and the relay probes inside the
            // platform fetch.
            var all = Task.WhenAll(phasesTask, linksTask, platformsTask);
            var winner = await Task.WhenAny(all, timeout).ConfigureAwait(false);

            if (winner != all)
            {
                // Cancelled — do NOT touch global settings; just bail out.
                return false;
            }

            Dictionary<string, string> linksDict;
            try
            {
                // The tasks have already completed, so these awaits only unwrap results. Each
                // fetch catches its own exceptions, so this catch mainly covers faults thrown
                // outside those handlers.
                isPhaseSupported = await phasesTask.ConfigureAwait(false);
                linksDict = await linksTask.ConfigureAwait(false);
                enterprisePlatformInfo = await platformsTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger?.Log("ValidatePlugIn failed (non-fatal).", ex);
                return false;
            }

            // A second check drops results if cancellation arrived after the fetches finished but
            // before any state is written.
            if (ct.IsCancellationRequested)
                return false;

            // Merges verified remote links into the shared Links dictionary; a null result leaves
            // the defaults as they are.
            if (linksDict != null)
            {
                foreach (var kvp in linksDict)
                {
                    KeaInfo.Links.Upsert(kvp.Key, kvp.Value);
                }
            }

            if (enterprisePlatformInfo != null)
            {

                // The path is taken only if it is non-empty and IsLocalOrNetworkPath accepts it;
                // otherwise any earlier value is kept.
                if (!string.IsNullOrEmpty(enterprisePlatformInfo.SharedSettingsPath) && Kea.Shared.Helper.IsLocalOrNetworkPath(enterprisePlatformInfo.SharedSettingsPath))
                {
                    sharedSettingsPath = enterprisePlatformInfo.SharedSettingsPath;
                }

                if (enterprisePlatformInfo.Platforms != null)
                {
                    foreach (var kvp in enterprisePlatformInfo.Platforms)
                    {
                        if (!string.IsNullOrEmpty(kvp.Key))
                        {
                            // The first value stored for a platform wins, including values from
                            // earlier ValidatePlugIn calls, because this dictionary is never
                            // cleared.
                            if(PermittedEnterprisePlatformInfo == null)
                            {
                                PermittedEnterprisePlatformInfo = new(System.StringComparer.OrdinalIgnoreCase);
                            }
                            else if(PermittedEnterprisePlatformInfo.ContainsKey(kvp.Key))
                            {
                                // Naively, we choose the first one (e.g, KEA Enterpise over KEA Research)
                                continue;
                            }

                            List<string> relaysForPlatform = null;
                            if (kvp.Value?.Relays is { Count: > 0 })
                            {
                                
                                // Keep only well-formed absolute URLs with a scheme
                                relaysForPlatform = kvp.Value.Relays.Where(relay => Uri.IsWellFormedUriString(relay, UriKind.Absolute)).Select(relay => new Uri(relay)).Where(u => u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && (u.Host.Eq("localhost") || u.Host.Eq("127.0.0.1")))).Select(u => u.ToString()).ToList();

                                // An empty filtered list is turned into null so that "no usable
                                // relay" has a single representation.
                                if(relaysForPlatform.Count == 0)
                                {
                                    relaysForPlatform = null; // <-- not allowed to be empty array
                                }
                            }

                            // platform => relays or null
                            PermittedEnterprisePlatformInfo.Add(kvp.Key, relaysForPlatform);
                        }
                    }
                }
            }

            return isPhaseSupported;
        }

        /// <summary>
        /// Downloads the domain's signed platform file, then probes each listed relay with
        /// IsOkAsync (3,000 ms each), one after another. Total time therefore grows with the number
        /// of relays, and this runs inside ValidatePlugIn's WhenAll.
        /// </summary>
        private static async Task<SupportedEnterprisePlatforms> GetSupportedEnterprisePlatformInfo(object platformsKey, int perCallTimeoutMs, Kea.Shared.ILogger logger)
        {
            try
            {
                var domainHash = KeaInfo.DomainHash;

                // For example, base "b/" and hash "abcd" give "b/abcd.jws".
                var endpointUrl = $"{KeaInfo.enterprisePlatformsForUserBaseUrl.TrimEnd('/')}/{domainHash}.jws";

                // Fetch JWS text
                var jws = await Helper.GetStringFromEndpoint(
                    url: endpointUrl,
                    logger: logger,
                    actionDescription: $"get permitted enterprise platforms for {domainHash}",
                    timeoutMs: perCallTimeoutMs,
                    notFoundShouldBeLogged: false // <-- do not log if this file isn't available, it means this domain gets use of KEA Research (or KEA Enterprise)
                    );

                if (string.IsNullOrEmpty(jws))
                    return null;

                // Verify signature and exp, returning the payload JSON
                var verifiedJson = JwsVerifier.VerifyCheckExpAndGetJson(jws, platformsKey, logger);
                if (string.IsNullOrEmpty(verifiedJson))
                {
                    logger?.Log("Enterprise platforms for user payload is empty after JWS verification",
                        "url", enterprisePlatformsForUserBaseUrl,
                        "domainHash", domainHash);
                    return null;
                }

                // Deserialise into your typed model
                var checkedPlatformInfo = new Dictionary<string, EnterprisePlatformsTuple>();

                var deserialisedSupportedPlatforms = verifiedJson.Deserialise<SupportedEnterprisePlatforms>();
                // Only schema version 1 is read. Any other version leaves checkedPlatformInfo
                // empty, which is still assigned below, so the caller gets an object with no
                // platforms.
                if(deserialisedSupportedPlatforms is not null &&
                   deserialisedSupportedPlatforms.Platforms is not null &&
                   deserialisedSupportedPlatforms.Platforms.Any() &&
                   deserialisedSupportedPlatforms.SchemaVersion == 1)
                {
                    foreach (var platform in deserialisedSupportedPlatforms.Platforms.Keys)
                    {
                        var supportedPlatform = deserialisedSupportedPlatforms.Platforms[platform];
                        // Permitted platforms are kept even when none of their relays respond.
                        if(supportedPlatform is not null)
                        {
                            // A null placeholder keeps the platform permitted even if none of its
                            // relays answer.
                            if (!checkedPlatformInfo.ContainsKey(platform))
                            {
                                checkedPlatformInfo.Add(platform, null);
                            }

                            foreach (var url in supportedPlatform.Relays.Where(u => !String.IsNullOrEmpty(u) && (u.StartsWith("https://") || u.StartsWith("http://"))))
                            {
                                if (await Kea.Shared.Helper.IsOkAsync(url, 3_000))
                                {
                                    if (checkedPlatformInfo[platform] is null)
                                    {
                                        // The relay list is created lazily on the first relay that
                                        // answers, so the placeholder stays null when none do.
                                        checkedPlatformInfo[platform] = new() { Relays = new List<string>() }; ;
                                    }

                                    checkedPlatformInfo[platform].Relays.Add(url);
                                }
                                else
                                {
                                    logger?.Log("Unable to obtain a 200 from GET at root level of the relay service",
                                        "URL", url);
                                }
                            }
                        }

                    }
                }

                // Replaces the signed platform map with the probed one, so the caller only sees
                // relays that answered during this call.
                deserialisedSupportedPlatforms.Platforms = checkedPlatformInfo;
                return deserialisedSupportedPlatforms;
            }
            catch (Exception ex)
            {
                logger?.Log("Error accessing/decoding supported phases or platforms", ex);
            }

            return null;
        }

        // Add user's user account + machine name: if user is NOT logged into a company domain
        // ----> We obtain : a short hash of the user name + a hash of the machine name
        public static Tuple<string, string, string> AddUserAndIncorporateMachineName(bool hasIds, string domainId, string displayName, Kea.Shared.ILogger logger)
        {
            try
            {
                // Get local user account
                string localUser = Environment.UserName;  
                string userHash = null;
                if (!string.IsNullOrWhiteSpace(localUser))
                {
                    // Takes the first 8 hex characters of the SHA-256, for example the same user
                    // name always gives the same 8 characters on any machine.
                    userHash = GetConsistentHash(localUser, 8);   // 8 hex characters
                }

                // Prefer a hashed machine name. If missing, fall back to hashed MAC.
                string machineName = System.Environment.MachineName;
                if (string.IsNullOrEmpty(machineName))
                {
                    // When the machine name is empty, falls back to the first active adapter's
                    // MAC, which then feeds both the hash and the display name.
                    machineName = GetMacAddress();
                }

                if (!string.IsNullOrEmpty(machineName))
                {
                    // Only replace domain hash/name if we don’t already have them (or they were empty).
                    // This preserves Azure info when present and avoids double-wrapping.
                    if (!hasIds || string.IsNullOrEmpty(domainId))
                        domainId = GetConsistentHash(machineName);        // 16 hex characters (max)

                    // The raw machine or MAC string is used only for display; the identifier
                    // itself is always the hash.
                    if (string.IsNullOrEmpty(displayName))
                        displayName = machineName;                        // raw machine name for display only
                }
                return new Tuple<string, string, string>(
                        userHash,       // 8 hex characters
                        domainId,       // 16 hex characters (max)
                        displayName     // Not hashed
                    );
            }
            catch(Exception ex)
            {
                // Without a logger, a failure here leaves no trace and the caller only receives
                // null.
                if(logger != null)
                {
                    logger.Log("Failed to get user or machine info", ex,
                        "hasIds", hasIds.ToString(),
                        "domainId", domainId ?? "null",
                        "displayName", displayName ?? "null"
                    );
                }
            }

            return null;
        }
    
        // Helper method to create a consistent hash from a machine name
        private static string GetConsistentHash(string input, int length = 16)
        {
            // Hashes the UTF-8 bytes with SHA-256 and formats them as 64 lowercase hex characters.
            // The output is deterministic, so the same input gives the same identifier across
            // runs.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                string hashStr = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

                // Truncates to the requested length; a length above 64 returns the full 64
                // characters.
                return hashStr.Substring(0, Math.Min(length, hashStr.Length));
            }
        }

        // Gets the MAC address of the primary network interface if available
        private static string GetMacAddress()
        {
            try {
                // Picks the first adapter that is up, is not loopback and has a non-blank address,
                // so the result depends on the order in which the interfaces are enumerated; it
                // returns null if none qualify or the query throws.
                return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                                .Select(nic => nic.GetPhysicalAddress().ToString())
                                                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            }
            catch {
                return null;
            }
        }

    }
}
