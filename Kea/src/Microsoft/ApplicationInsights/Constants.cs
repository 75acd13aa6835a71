/*
 * Holds fixed values: a profile query URL template with one placeholder, a fallback event name,
 * and a cap of ten saved exceptions.
 */
namespace Microsoft.ApplicationInsights
{
    internal class Constants
    {
        internal const string ProfileQueryEndpoint = "https://dc.services.visualstudio.com/api/profiles/{0}/appId";
        internal const string EventNameForUnknownTelemetry = "ConvertedTelemetry";
        internal const int MaxExceptionCountToSave = 10;
    }
}
