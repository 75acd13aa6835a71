using System;
using System.Text.RegularExpressions;
using Kea.Shared;

namespace Kea.Microsoft
{
  /// <summary>
  /// Validates Azure OpenAI endpoint URLs and extracts metadata including deployment name and API version.
  /// Supports both traditional Azure OpenAI endpoints and Azure AI Foundry deployments.
  /// </summary>
  internal static class AzureOpenAiUrlValidator
  {
    /// <summary>
    /// Pattern to match Azure domain and extract resource name.
    /// Matches subdomains ending in azure.com and captures the resource name portion.
    /// Examples:
    ///   myresource.openai.azure.com -> myresource.openai
    ///   myresource.services.ai.azure.com -> myresource.services.ai
    /// </summary>
    private static readonly Regex HostPattern = new Regex(
      @"^(?<resource>(?:[a-z0-9](?:[-a-z0-9]*[a-z0-9])?\.)*[a-z0-9](?:[-a-z0-9]*[a-z0-9])?)\.azure\.com$",
      RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Pattern to extract deployment name from Azure OpenAI paths.
    /// Matches paths containing /openai/deployments/{deploymentName}
    /// </summary>
    private static readonly Regex FoundryPathPattern = new Regex(
      @"^/openai/deployments/(?<deployment>[^/]+)(?:/.*)?$",
      RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Analyzes an Azure OpenAI URL and extracts all relevant metadata.
    /// </summary>
    /// <param name="url">The URL to analyze</param>
    /// <param name="logger">Logger for error reporting</param>
    /// <returns>UrlInfo containing validation status and extracted metadata</returns>
    public static AzureOpenAiUrlInfo Analyze(string url, ILogger logger)
    {
      // Any exception from parsing or matching is logged and reported as an invalid URL, so
      // callers never see a throw from this method.
      try
      {
        if (string.IsNullOrWhiteSpace(url))
        {
          return AzureOpenAiUrlInfo.Invalid();
        }

        // Surrounding whitespace is trimmed before parsing, but the untrimmed input is what gets
        // logged on failure.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
          return AzureOpenAiUrlInfo.Invalid();
        }

        // Only allow secure endpoints
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
          return AzureOpenAiUrlInfo.Invalid();
        }

        // A URL with a non-Azure host is still reported as valid; only the Azure-specific fields
        // stay null or false.
        var host = uri.Host;
        if (string.IsNullOrEmpty(host))
        {
          return AzureOpenAiUrlInfo.Invalid();
        }

        // Check if it's an Azure domain
        var hostMatch = HostPattern.Match(host);
        var isAzureDomain = hostMatch.Success;
        var resourceName = hostMatch.Success ? hostMatch.Groups["resource"].Value : null;

        // Check if URL has deployment path structure (looks like Azure AI Foundry)
        var path = uri.AbsolutePath ?? string.Empty;
        var hasDeploymentPath = false;
        string deploymentName = null;
        string apiVersion = null;

        if (isAzureDomain)
        {
          // The path is matched only for Azure hosts, so a deployment-shaped path on another host
          // is never extracted.
          var deploymentMatch = FoundryPathPattern.Match(path);
          if (deploymentMatch.Success)
          {
            deploymentName = deploymentMatch.Groups["deployment"].Value;
            // The pattern requires at least one non-slash character, so an empty segment cannot
            // match; this guard also rejects a whitespace-only name.
            hasDeploymentPath = !string.IsNullOrWhiteSpace(deploymentName);
          }

          // Extract api-version from query string
          if (!string.IsNullOrEmpty(uri.Query))
          {
            // Keys compare case-insensitively, so "API-VERSION" is found as well; with a repeated
            // key the last occurrence wins.
            var queryParams = ParseQuery(uri.Query);
            foreach (var kvp in queryParams)
            {
              if (kvp.Key.Equals("api-version", StringComparison.OrdinalIgnoreCase))
              {
                apiVersion = kvp.Value;
                break;
              }
            }
          }
        }

        return new AzureOpenAiUrlInfo(
          isValidUrl: true,
          isAzureOpenAiDomain: isAzureDomain,
          host: host,
          resourceName: resourceName,
          looksLikeFoundryTargetUrl: hasDeploymentPath,
          deploymentName: deploymentName,
          apiVersion: apiVersion);
      }
      catch (Exception ex)
      {
        logger?.Log(ex, "Error analyzing Azure OpenAI URL", "URL", url);
        return AzureOpenAiUrlInfo.Invalid();
      }
    }

    /// <summary>
    /// Parses query string into key-value pairs, handling URL encoding.
    /// </summary>
    /// <param name="query">Query string starting with '?' or just the parameter string</param>
    /// <returns>Dictionary of query parameters</returns>
    private static System.Collections.Generic.Dictionary<string, string> ParseQuery(string query)
    {
      // Keys are case-insensitive, so a later duplicate key overwrites an earlier one instead of
      // throwing.
      var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      if (string.IsNullOrEmpty(query))
        return result;

      // Remove leading '?' if present
      var queryString = query.StartsWith("?") ? query.Substring(1) : query;
      if (queryString.Length == 0)
        return result;

      var pairs = queryString.Split('&');
      foreach (var pair in pairs)
      {
        if (string.IsNullOrWhiteSpace(pair))
          continue;

        // Only the first '=' splits key from value, so "a=b=c" gives key "a" and value "b=c".
        var equalIndex = pair.IndexOf('=');
        if (equalIndex < 0)
        {
          // Parameter without value
          var key = Uri.UnescapeDataString(pair);
          // A bare key such as "flag" maps to an empty string, not null.
          result[key] = string.Empty;
        }
        else
        {
          var key = Uri.UnescapeDataString(pair.Substring(0, equalIndex));
          var value = Uri.UnescapeDataString(pair.Substring(equalIndex + 1));
          result[key] = value;
        }
      }

      return result;
    }
  }
}
