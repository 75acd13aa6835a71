/*
 * Probes an Ollama server with a GET to its /api/tags endpoint and sorts the result into one of
 * three states: not running, running without models, or running with at least one model. The
 * blocking and async checks share the same classification but have different time limits: 3000 ms
 * for the blocking one and 10000 ms for the async one. Both write their result to the shared
 * static property before returning it. Any exception, including a timeout, yields NotRunning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;

namespace Kea.Ollama
{
  internal static class OllamaDiagnostics
  {
    /// <summary>
    /// Holds the result of whichever check ran most recently, from any caller, so concurrent checks
    /// against different servers overwrite each other.
    /// </summary>
    public static OllamaStatus OllamaStatus { get; set; }

    public static OllamaStatus CheckOllamaStatus(string baseUrl = "http://localhost:11434")
    {
      try
      {
        using (var client = new HttpClient())
        using (var cts = new CancellationTokenSource(3000))
        {
          var responseTask = client.GetAsync(baseUrl + "/api/tags", cts.Token);
          // When the 3000 ms token fires, Wait throws; the catch below turns that into NotRunning.
          responseTask.Wait(cts.Token);
          var response = responseTask.Result;
          if (!response.IsSuccessStatusCode)
          {
            OllamaStatus = OllamaStatus.NotRunning;
            return OllamaStatus;
          }

          var content = response.Content.ReadAsStringAsync().Result;
          // This cheap text test runs before deserialising: a reachable server whose body never
          // mentions "models" counts as running with no models.
          if (string.IsNullOrWhiteSpace(content) || !content.Contains("models"))
          {
            OllamaStatus = OllamaStatus.RunningNoModels;
            return OllamaStatus;
          }

          var tags = content.Deserialise<OllamaTagsResponse>();
          // A body of {"models":[]} passes the text test but has zero entries, so it still ends as
          // RunningNoModels.
          if (tags?.models != null && tags.models.Count > 0)
          {
            OllamaStatus = OllamaStatus.RunningWithModels;
          }
          else
          {
            OllamaStatus = OllamaStatus.RunningNoModels;
          }
        }
      }
      catch
      {
        OllamaStatus = OllamaStatus.NotRunning;
      }

      return OllamaStatus;
    }

    public static async Task<OllamaStatus> CheckOllamaStatusAsync(string baseUrl = "http://localhost:11434")
    {
      try
      {
        using (var client = new HttpClient())
        using (var cts = new CancellationTokenSource(10000))
        {
          // Probe tags endpoint for running instance
          var tagsResponse = await client.GetAsync(baseUrl + "/api/tags", cts.Token);
          if (!tagsResponse.IsSuccessStatusCode)
          {
            OllamaStatus = OllamaStatus.NotRunning;
            return OllamaStatus;
          }

          var content = await tagsResponse.Content.ReadAsStringAsync();
          if (string.IsNullOrWhiteSpace(content) || !content.Contains("models"))
          {
            OllamaStatus = OllamaStatus.RunningNoModels;
            return OllamaStatus;
          }

          var tags = content.Deserialise<OllamaTagsResponse>();
          // Same rule as the blocking check: a null or empty models list means RunningNoModels.
          OllamaStatus = (tags?.models != null && tags.models.Count > 0) 
            ? OllamaStatus.RunningWithModels 
            : OllamaStatus.RunningNoModels;
        }
      }
      catch
      {
        OllamaStatus = OllamaStatus.NotRunning;
      }

      return OllamaStatus;
    }
  }
}

namespace Kea.Ollama
{
  internal enum OllamaStatus { NotRunning, RunningNoModels, RunningWithModels }
}
