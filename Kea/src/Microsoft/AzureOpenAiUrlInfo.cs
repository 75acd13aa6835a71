namespace Kea.Microsoft
{
  /// <summary>
  /// Contains metadata extracted from an Azure OpenAI URL.
  /// </summary>
  internal class AzureOpenAiUrlInfo
  {
    /// <summary>
    /// Whether the URL is a valid HTTPS URL.
    /// </summary>
    public bool IsValidUrl { get; private set; }

    /// <summary>
    /// Whether the URL domain is an Azure OpenAI domain (*.azure.com).
    /// </summary>
    public bool IsAzureOpenAiDomain { get; private set; }

    /// <summary>
    /// The full host name (e.g., "myresource.openai.azure.com").
    /// </summary>
    public string Host { get; private set; }

    /// <summary>
    /// The resource name portion (may include subdomains for Azure AI Foundry).
    /// E.g., for "myresource.services.ai.azure.com", this would be "myresource.services.ai".
    /// </summary>
    public string ResourceName { get; private set; }

    /// <summary>
    /// Whether the URL looks like an Azure AI Foundry target URL
    /// (contains /openai/deployments/{deploymentName} path).
    /// </summary>
    public bool LooksLikeFoundryTargetUrl { get; private set; }

    /// <summary>
    /// The deployment name extracted from the URL path, if present.
    /// </summary>
    public string DeploymentName { get; private set; }

    /// <summary>
    /// The API version extracted from query parameters (e.g., "api-version=2024-02-15-preview").
    /// </summary>
    public string ApiVersion { get; private set; }

    /// <summary>
    /// All fields are set once here; the private setters keep each instance unchanged after
    /// construction.
    /// </summary>
    public AzureOpenAiUrlInfo(bool isValidUrl, bool isAzureOpenAiDomain, string host, string resourceName,
      bool looksLikeFoundryTargetUrl, string deploymentName, string apiVersion)
    {
      IsValidUrl = isValidUrl;
      IsAzureOpenAiDomain = isAzureOpenAiDomain;
      Host = host;
      ResourceName = resourceName;
      LooksLikeFoundryTargetUrl = looksLikeFoundryTargetUrl;
      DeploymentName = deploymentName;
      ApiVersion = apiVersion;
    }

    /// <summary>
    /// Creates an invalid URL info instance.
    /// </summary>
    public static AzureOpenAiUrlInfo Invalid()
    {
      // Host, resource and deployment are all null and every flag is false, so callers should test
      // IsValidUrl before using the other fields.
      return new AzureOpenAiUrlInfo(false, false, null, null, false, null, null);
    }
  }
}
