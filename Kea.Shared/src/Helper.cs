using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Kea.Shared
{
    /// <summary>
    /// Process-wide UI marshaling, HTTP probing and settings/API key persistence.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The captured UI synchronization context for thread marshaling.
        /// </summary>
        public static SynchronizationContext UiContext;

        /// <summary>
        /// One shared client for all probes; its timeout is infinite, so each call bounds itself
        /// with a cancellation token.
        /// </summary>
        private static readonly HttpClient Client;

        /// <summary>
        /// Persists the given settings to disk, including protected API keys.
        /// </summary>
        public static Action<Settings> SaveSettings;

        /// <summary>
        /// Captures the UI synchronization context for asynchronous execution marshaling.
        /// </summary>
        public static void InitialiseUiContext()
        {
            // Re-captures the context explicitly; the static constructor takes it only when run
            // on the UI thread.
            UiContext = SynchronizationContext.Current
                ?? throw new InvalidOperationException("InitialiseUiContext must be called on the UI thread.");
        }

        /// <summary>
        /// Static constructor configuring HTTP client options.
        /// </summary>
        static Helper()
        {
            // Off the UI thread there is no context yet; InitialiseUiContext captures it later.
            UiContext = SynchronizationContext.Current;

            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            Client = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };

            // API key files are written before the settings JSON, so a failure there leaves the
            // previous settings file untouched.
            Helper.SaveSettings = delegate (Settings settings)
            {
                if (!Directory.Exists(Settings.AppDataFolder))
                {
                    Directory.CreateDirectory(Settings.AppDataFolder);
                }


                // save API keys individually using SimpleFileProtection
                if (settings.Providers != null)
                {
                    // A provider whose key was cleared loses its key file, so the old key is not
                    // read back.
                    foreach (var provider in settings.Providers.Where(p => string.IsNullOrEmpty(p.ApiKey)))
                        File.Delete(GetApiKeyFilePath(provider.ProviderId));
                    foreach (var provider in settings.Providers.Where(p => !string.IsNullOrEmpty(p.ApiKey)))
                    {
                        // These two provider ids are written with usePersistent false; every other
                        // provider with true.
                        var usePersistent = !Extensions.Eq(provider.ProviderId, "azure_openai") && !Extensions.Eq(provider.ProviderId, "google_vertex");
                        var apiKeyPath = GetApiKeyFilePath(provider.ProviderId);
                        Directory.CreateDirectory(Settings.AppDataFolder);
                        SimpleFileProtection.WriteProtectedFile(apiKeyPath, provider.ApiKey, usePersistent);
                    }
                }

                var json = settings.SerialiseSettingsToJson();
                File.WriteAllText(Path.Combine(Settings.AppDataFolder, Settings.SettingsFileName), json);
            };


        }
        

        /// <summary>
        /// Asynchronously checks if a URL endpoint returns a successful HTTP response (200 OK).
        /// </summary>
        /// <param name="url">The target URL string.</param>
        /// <param name="timeoutMs">Request timeout in milliseconds.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>True if the endpoint returns 200 OK, false otherwise.</returns>
        public static async Task<bool> IsOkAsync(string url, int timeoutMs = 3000, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout never drops below 500 ms, e.g. timeoutMs 100 still waits up to 500 ms.
            // The caller's token still cancels sooner.
            cts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(500, timeoutMs)));

            try
            {
                // Try HEAD first
                using (var req = new HttpRequestMessage(HttpMethod.Head, uri))
                using (var res = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    // Only 200 counts; other statuses from HEAD fall through to a GET, and 204 or
                    // redirects that end elsewhere still return false.
                    if (res.StatusCode == HttpStatusCode.OK) return true;
                }

                // Fallback: some servers or sandboxes block HEAD for protocol handlers.
                using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
                using (var res = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    return res.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                // Timeouts, cancellation and network errors all report false instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// Executes an action synchronously on the main UI thread, marshaling if necessary.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="waitForCompletion">True to block until action completes, false for fire-and-forget.</param>
        /// <param name="logger">Optional logger for capturing exceptions in non-blocking posts.</param>
        /// <param name="caller">Caller member name (compiler injected).</param>
        /// <param name="file">Caller file path (compiler injected).</param>
        /// <param name="line">Caller line number (compiler injected).</param>
        public static void RunOnUiThread(
             Action action,
             bool waitForCompletion = true,
             ILogger? logger = null,
             [System.Runtime.CompilerServices.CallerMemberName] string caller = null,
             [System.Runtime.CompilerServices.CallerFilePath] string file = null,
             [System.Runtime.CompilerServices.CallerLineNumber] int line = 0
         )
        {
            var ctx = UiContext ?? throw new InvalidOperationException("UiContext is not initialized.");
            // Already on the UI context, so the action runs directly without a Send round-trip.
            if (SynchronizationContext.Current == ctx) { action(); return; }

            if (waitForCompletion)
            {
                Exception? ex = null;
                // The exception is captured on the UI thread and rethrown on the caller, wrapped
                // with the call site.
                ctx.Send(_ =>
                {
                    try { action(); } catch (Exception e) { ex = e; }
                }, null);

                if (ex != null)
                    throw new AggregateException($"Exception in UI thread invoked by {caller} at {System.IO.Path.GetFileName(file)}:{line}", ex);
            }
            else
            {
                // Fire-and-forget: exceptions are only logged, and silently lost when no logger is
                // given.
                ctx.Post(_ =>
                {
                    try { action(); } catch (Exception e) { logger?.Log("Error in RunOnUiThread with action", e, new object[] { "caller", caller, "file", file, "line", line }); }
                }, null);
            }
        }

        /// <summary>
        /// Executes a function that returns a value on the UI thread, marshaling if necessary.
        /// </summary>
        /// <typeparam name="T">The return type.</typeparam>
        /// <param name="func">The function to execute.</param>
        /// <param name="waitForCompletion">True to block until function completes, false for fire-and-forget.</param>
        /// <param name="logger">Optional logger for capturing exceptions in non-blocking posts.</param>
        /// <param name="caller">Caller member name (compiler injected).</param>
        /// <param name="file">Caller file path (compiler injected).</param>
        /// <param name="line">Caller line number (compiler injected).</param>
        /// <returns>The resulting value, or default if posted asynchronously or an exception occurred.</returns>
        public static T RunOnUiThread<T>(
            Func<T> func,
            bool waitForCompletion = true,
            ILogger? logger = null,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null,
            [System.Runtime.CompilerServices.CallerFilePath] string file = null,
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0
        )
        {
            var ctx = UiContext ?? throw new InvalidOperationException("UiContext is not initialized.");
            // Same inline shortcut as the void overload.
            if (SynchronizationContext.Current == ctx) { return func(); }

            if (waitForCompletion)
            {
                T result = default;
                Exception? ex = null;
                ctx.Send(_ =>
                {
                    try { result = func(); }
                    catch (Exception e) { ex = e; }
                }, null);

                if (ex != null) throw new AggregateException($"Exception in UI thread invoked by {caller} at {System.IO.Path.GetFileName(file)}:{line}", ex);
                return result;
            }
            else
            {
                ctx.Post(_ =>
                {
                    try { _ = func(); }

                    catch (Exception e) { logger?.Log("Error in RunOnUiThread with function", e, new object[] { "caller", caller, "file", file, "line", line }); }
                }, null);

                // Returns default at once; the function's result is discarded once it runs.
                return default;
            }
        }

        /// <summary>
        /// Deserializes global configuration settings from the disk.
        /// 
        /// </summary>
        /// <param name="logger">Logger for recording parsing exceptions.</param>
        /// <param name="folderOverride">Optional tests override base directory.</param>
        /// <returns>Parsed <see cref="Settings"/> instance or null if missing or corrupted.</returns>
        public static Settings? DeserialiseSettings(ILogger logger, string folderOverride = null)
        {
            // folderOverride swaps the base folder for both the settings file and the API key
            // files.
            var appData = folderOverride ?? Settings.AppDataFolder;
            if (string.IsNullOrEmpty(appData) || !Directory.Exists(appData))
                return null;

            var path = Path.Combine(appData, Settings.SettingsFileName);
            if (!File.Exists(path))
                return null;

            // Returns null for a corrupt file as well as a missing one.
            var defaultSettingsRead = Extensions.DeserialiseSettingsFromFile(path);


            // load API keys for all providers
            if (defaultSettingsRead?.Providers != null)
            {
                foreach (var provider in defaultSettingsRead.Providers)
                {
                    var apiKeyPath = GetApiKeyFilePath(provider.ProviderId, folderOverride);
                    // Keys always come from the key files, overwriting any ApiKey value present in
                    // the JSON.
                    provider.ApiKey = SimpleFileProtection.ReadProtectedFile(apiKeyPath);
                }
            }

            return defaultSettingsRead;
        }
        /// <summary>
        /// Serializes the settings instance down into a formatted JSON string.
        /// </summary>
        /// <typeparam name="T">The generic settings class type.</typeparam>
        /// <param name="settings">The settings object instance to serialize.</param>
        /// <returns>Formatted JSON string representation.</returns>
        private static string SerialiseSettingsToJson<T>(this T settings)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, settings);
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    // Undoes the serializer's escaping of forward slashes so paths and URLs read
                    // naturally in the file.
                    return reader.ReadToEnd()
                        .Replace(@"\/", "/");
                }
            }
        }
        /// <summary>
        /// Returns the path to the global API key file.
        /// </summary>
        /// <param name="providerId">ID of provider to encode in the filename.</param>
        private static string GetApiKeyFilePath(string providerId, string folderOverride = null)
        {
            var folder = folderOverride ?? Settings.AppDataFolder;
            // The provider id goes into the file name unchanged, so two providers with the same id
            // share one key file.
            return Path.Combine(folder, $"apikey-{providerId}.txt");
        }

        /// <summary>
        /// Loads and unprotects the API key from file.
        /// If there is no file, returns null.
        /// </summary>
        /// <param name="providerId">ID for the provider key to load.</param>
        /// <param name="logger">Logging instance.</param>
        /// <returns>The unprotected API key down (An empty string), 
        /// or null if missing or decryption failed.</returns>
        public static string? LoadApiKey(string providerId, ILogger logger, string folderOverride = null)
        {
            var path = GetApiKeyFilePath(providerId, folderOverride);
            if (!File.Exists(path))
                return null;

            var raw = File.ReadAllBytes(path);
            try
            {
                var decrypted = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                // A non-empty file that decrypts to nothing is treated as no key, so saving ""
                // through SaveApiKey reads back as null.
                if (raw.Length != 0 && decrypted.Length == 0)
                {
                    if (logger != null)
                        logger.Log("Unprotected bytes are empty, likely due to a corrupted key or no key set.", new object[] { "providerId", providerId, "path", path });
                    return null; // key is specifically corrupted

                }
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                // Deliberately treat decryption failure as "no key".
                return null;
            }
        }

        /// <summary>
        /// Saves and protects an API key to disk using Windows DPAPI.
        /// </summary>
        /// <param name="providerId">ID for provider.</param>
        /// <param name="apiKey">Key to save.</param>
        public static void SaveApiKey(string providerId, string apiKey)
        {
            var path = GetApiKeyFilePath(providerId);
            Directory.CreateDirectory(Settings.AppDataFolder);
            // Null is stored as an empty key, not as a missing file.
            if (apiKey is null) apiKey = "";
            var raw = Encoding.UTF8.GetBytes(apiKey);
            // CurrentUser scope: only the same Windows user can decrypt the file.
            var encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encrypted);
        }

        /// <summary>
        /// Retrieves the directory path where the extension assembly is located.
        /// </summary>
        public static string GetPluginDirectory()
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(assemblyLocation);
        }

        /// <summary>
        /// Checks if the given path is network UNC or explicitly rooted.
        /// </summary>
        /// <param name="path">Target path string.</param>
        public static bool IsLocalOrNetworkPath(this string path)
        {
            try
            {
                // Rooted includes drive-relative forms such as "C:foo" and "\foo", not only full
                // paths.
                if (Path.IsPathRooted(path))
                {
                    return true;
                }

                // Catches UNC forms that the rooted check did not accept; invalid paths end up
                // false.
                if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsUnc)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }


        /// <summary>
        /// Recursively copies properties from source object into destination object.
        /// </summary>
        /// <param name="dst">Destination object to receive values.</param>
        /// <param name="src">Source object providing values.</param>
        private static void MergeObjects(object dst, object src)
        {
            // Copies non-null public values from src onto dst; both must have exactly the same
            // runtime type or nothing happens.
            if (dst == null || src == null)
                return;

            var type = dst.GetType();
            if (type != src.GetType())
                return;

            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in props)
            {
                if (!prop.CanRead || !prop.CanWrite)
                    continue;

                var sv = prop.GetValue(src, null);
                // Null source values never overwrite, so a null cannot be used to clear a
                // destination value.
                if (sv == null)
                    continue;

                var pt = prop.PropertyType;

                if (pt.IsPrimitive || pt.IsEnum || pt == typeof(string) || pt == typeof(DateTime) || pt == typeof(decimal))
                {
                    prop.SetValue(dst, sv, null);
                    continue;
                }

                // Collections are replaced wholesale, not merged item by item.
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(pt) && pt != typeof(string))
                {
                    prop.SetValue(dst, sv, null);
                    continue;
                }

                var dv = prop.GetValue(dst, null);
                if (dv == null)
                {
                    prop.SetValue(dst, sv, null);
                    continue;
                }

                // Non-null nested objects are merged recursively instead of replaced.
                MergeObjects(dv, sv);
            }

            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var field in fields)
            {
                // Fields have no readability check like properties do; readonly fields would throw
                // on SetValue.
                var sv = field.GetValue(src);
                if (sv == null)
                    continue;

                var ft = field.FieldType;

                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft == typeof(DateTime) || ft == typeof(decimal))
                {
                    field.SetValue(dst, sv);
                    continue;
                }

                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(ft) && ft != typeof(string))
                {
                    field.SetValue(dst, sv);
                    continue;
                }

                var dv = field.GetValue(dst);
                if (dv == null)
                {
                    field.SetValue(dst, sv);
                    continue;
                }

                MergeObjects(dv, sv);
            }
        }
    }
    
}
