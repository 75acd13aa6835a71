/*
 * Builds the set of language-model providers a caller may use, and validates provider settings
 * before they are stored. The constructor fills a map from provider id to a creation function: six
 * ids are always registered, while google_vertex and azure_openai are added only when the
 * enterprise dictionary names them. When an https relay URL is supplied, azure_openai uses a relay
 * variant. GetAllProviders creates the configured providers from their settings first, then adds
 * default instances of the registered ids the settings do not mention, keeping only providers that
 * report IsUsable. ValidateProviderSettings sends azure_openai settings through an endpoint,
 * version and deployment check and answers false for any other id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Kea.Shared;
using System.Security.Cryptography;

using Kea.Anthropic;
using Kea.OpenAI;
using Kea.Deepseek;
using Kea.Google;
using Kea.Microsoft;
using Kea.Ollama;
using Kea.xAI;

namespace Kea {
    public class LLMProviderFactory : ILLMProviderFactory
    {
        private readonly ILogger logger;
        /// <summary>
        /// Keyed by provider id with the default case-sensitive comparer. Each call of a function
        /// builds a new provider, so separate GetAllProviders calls never share instances.
        /// </summary>
        private readonly Dictionary<string, Func<ILLMProvider>> providerCreationFns = new Dictionary<string, Func<ILLMProvider>>();

        public LLMProviderFactory(Dictionary<string, List<string>> permittedEnterprisePlatformInfo, ILogger logger)
        {
            this.logger = logger;

            // The lambdas capture this.logger, so every provider logs through the logger passed to
            // the constructor.
            providerCreationFns.Add("openai", () => new OpenAIProvider(this.logger));
            providerCreationFns.Add("anthropic", () => new AnthropicProvider(this.logger));
            providerCreationFns.Add("deepseek", () => new DeepseekProvider(this.logger));
            providerCreationFns.Add("google_studio", () => new DeveloperGeminiProvider(this.logger));
            providerCreationFns.Add("ollama", () => new OllamaProvider(this.logger));
            providerCreationFns.Add("xai", () => new xAIProvider(this.logger));

            if (permittedEnterprisePlatformInfo != null)
            {
                // For google_vertex only the presence of the key matters; its URL list is not
                // read.
                if (permittedEnterprisePlatformInfo.ContainsKey("google_vertex"))
                {
                    providerCreationFns.Add("google_vertex", () => new VertexGeminiProvider(this.logger));
                }

                if (permittedEnterprisePlatformInfo.ContainsKey("azure_openai"))
                {
                    var relayUrls = permittedEnterprisePlatformInfo["azure_openai"]?
                    .Where(url => !string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                    if (relayUrls == null || !relayUrls.Any())
                    {
                        providerCreationFns.Add("azure_openai", () => new AzureOpenAIProvider(this.logger));
                    }
                    else 
                    {
                        // When several valid URLs are given, only the first is used, and it is
                        // captured once at construction.
                        var relayUrl = relayUrls.FirstOrDefault();
                        providerCreationFns.Add("azure_openai", () => new AzureOpenAIRelayProvider(this.logger, relayUrl));
                    }
                }
            }
        }

        public async Task<List<ILLMProvider>> GetAllProviders(IEnumerable<ProviderSettings> providerSettings)
        {
            List<ILLMProvider> retList = new List<ILLMProvider>();

            // Settings whose ProviderId has no registered creation function are dropped without a
            // log entry, for example google_vertex when the enterprise info did not name it.
            var psToAdd = providerSettings?.Where(p => providerCreationFns.ContainsKey(p.ProviderId));
            if (psToAdd != null && psToAdd.Any())
            {
                foreach (var ps in psToAdd)
                {
                    var provider = providerCreationFns[ps.ProviderId]();
                    // The key is applied before the extra settings, and IsUsable is read only
                    // after both, so it reflects the full configuration.
                    provider.UpsertApiKey(ps.ApiKey);
                    if (ps.ExtraSettings != null && ps.ExtraSettings.Any())
                    {
                        foreach (var key in ps.ExtraSettings.Keys)
                        {
                            provider.UpsertExtraSetting(key, ps.ExtraSettings[key]);
                        }
                    }
                    
                    // A configured provider that is not usable is left out. Because its id appears
                    // in the settings, the loop below does not add a default instance of it
                    // either.
                    if (provider.IsUsable) retList.Add(provider);
                }
            }

            // Because && binds tighter than ||, the first branch runs when the settings are
            // non-empty or the map is empty, and it keeps only ids absent from the settings,
            // compared with Eq. With null or empty settings, every registered id is created
            // unconfigured.
            var keysToAdd = providerSettings != null && providerSettings.Any() || providerCreationFns == null || !providerCreationFns.Any()
                ? providerCreationFns?.Keys.Where(p => providerSettings.All(sp => !sp.ProviderId.Eq(p)))?.ToList()
                : providerCreationFns?.Keys?.ToList();

            if (keysToAdd != null && keysToAdd.Any())
            {
                foreach (var key in keysToAdd)
                {
                    // Default instances get no API key or extra settings, so they are kept only if
                    // IsUsable holds without them.
                    var provider = providerCreationFns[key]();
                    if (provider.IsUsable) retList.Add(provider);
                }
            }

            return retList;
        }

        private async Task<Tuple<bool, string, ProviderSettings >> ValidateAzureOpenAIProviderSettings(ProviderSettings ps, params string[] specifiers)
        {
            bool isValid = false;
            string error = null;
            ProviderSettings retProviderSettings = null;

            // We need the endpoint and the deployment name
            string endpoint = ps.ExtraSettings == null || !ps.ExtraSettings.ContainsKey("Endpoint") ? null : ps.ExtraSettings["Endpoint"]?.Trim();
            if (string.IsNullOrEmpty(endpoint) || !endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new Tuple<bool, string, ProviderSettings>(false, "The 'Endpoint' URL seems to be malformed. Please check this again.", null);
            }

            // The analyzer's result supplies the host, API version and deployment name. The error
            // branches are checked in order, and the first failure sets the message.
            var urlValidation = AzureOpenAiUrlValidator.Analyze(endpoint, logger);
            if (urlValidation == null)
                error = "Failed to parse Azure OpenAI endpoint URL";

            else if (!urlValidation.IsValidUrl)
                error = "Invalid Azure OpenAI endpoint URL";
            else if (!urlValidation.IsAzureOpenAiDomain)
                error = "Endpoint URL does not match Azure OpenAI domain";
            else if (string.IsNullOrEmpty(urlValidation.Host))
                error = "Endpoint URL is missing host";
            else
            {
                string hostEndpoint = "https://" + urlValidation.Host + "/";
                string apiVersion = urlValidation?.ApiVersion;

                retProviderSettings = new ProviderSettings { ProviderId = ps.ProviderId, ExtraSettings = new Dictionary<string, string> { { "Endpoint", hostEndpoint } } };
                // A version found in the URL wins over the ApiVersion extra setting. ExtraSettings
                // is non-null here because Endpoint was read from it. The local apiVersion starts
                // from the URL value and is replaced by the setting only in the fallback.
                if (!string.IsNullOrEmpty(urlValidation.ApiVersion)) retProviderSettings.ExtraSettings["ApiVersion"] = urlValidation.ApiVersion;
                else if (ps.ExtraSettings.ContainsKey("ApiVersion"))
                {
                    if (!string.IsNullOrEmpty(ps.ExtraSettings["ApiVersion"]?.Trim()))
                        retProviderSettings.ExtraSettings["ApiVersion"] = apiVersion = ps.ExtraSettings["ApiVersion"]?.Trim();
                }

                string deploymentName = urlValidation.DeploymentName?.Trim();
                // When the URL carries no deployment, the first specifier argument is used; either
                // way, the name is lowercased.
                if (string.IsNullOrEmpty(deploymentName) && specifiers != null && specifiers.Any())
                    deploymentName = specifiers.FirstOrDefault()?.Trim();

                deploymentName = deploymentName?.ToLowerInvariant();

                // Without a key nothing can be checked remotely, so the rebuilt endpoint, the
                // version and any deployment are returned as valid.
                if (string.IsNullOrEmpty(ps.ApiKey?.Trim())) // if no API key given, just assume that it is OK at this stage
                {
                    if (!string.IsNullOrEmpty(deploymentName)) retProviderSettings.ExtraSettings.Add("Deployment", deploymentName);
                    isValid = true;
                }
                else
                {
                    string apiKey = ps.ApiKey?.Trim();
                    // With a key, both the version and the deployment are required before the
                    // remote check is attempted.
                    if (string.IsNullOrEmpty(apiVersion))
                    {
                        error = "The API Version appears to be incorrect. Please check again";
                    }
                    else if (string.IsNullOrEmpty(deploymentName))
                    {
                        error = "The deployment name isn't recognised. Please check again.";
                    }
                    else
                    {
                        // Item1 of the result reports success, and Item2 carries the error message
                        // returned on failure.
                        var vRes = await AzureOpenAIProvider.ValidateDeploymentName(hostEndpoint, apiVersion, apiKey, deploymentName, logger);

                        if (vRes.Item1)
                        {
                            // On success the settings are rebuilt with the trimmed key, so the
                            // caller stores the normalized endpoint, the version and the
                            // lowercased deployment.
                            retProviderSettings = new ProviderSettings
                            {
                                ProviderId = ps.ProviderId,
                                ApiKey = apiKey,
                                ExtraSettings = new Dictionary<string, string>
                                {
                                    {"Endpoint" , hostEndpoint},
                                    {"ApiVersion" , apiVersion},
                                    {"Deployment", deploymentName},
                                }
                            };
                            isValid = true;
                        }
                        else
                            error = vRes.Item2;
                    }
                }
            }

            // After the endpoint has been rebuilt, an error can leave retProviderSettings non-null
            // while isValid is false, so Item1 is what marks success.
            return new Tuple<bool, string, ProviderSettings>(isValid, error, retProviderSettings);
        }

        /// <summary>
        /// Returns a (valid, error, settings) tuple. Any id other than azure_openai yields false
        /// with an explanatory message, and exceptions from the Azure path are caught, logged and
        /// turned into a false result.
        /// </summary>
        public async Task<Tuple<bool, string, ProviderSettings>> ValidateProviderSettings(ProviderSettings ps, params string[] specifiers)
        {
            string error = null;
            try
            {
                if (ps == null) error = "Tried to validate settings when they are null";
                else if (string.IsNullOrEmpty(ps.ProviderId)) error = "Tried to validate settings when ProviderId is null or empty";
                else if (ps.ProviderId.Eq("azure_openai")) return await ValidateAzureOpenAIProviderSettings(ps, specifiers);
                else error = "No validation required for this provider or specifier";
            }
            catch (Exception e)
            {
                error = "Error validating provider settings: " + e.Message;
                logger?.Log(e, "Error validating provider settings");
            }
            return new Tuple<bool, string, ProviderSettings>(false, error, null);
        }
    }
}
