using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;
using Xunit;

namespace Kea.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task SavedSettingsAndKeysReadBack()
        {
            var read = await UiThread.Run(() =>
            {
                UiThread.UseFreshHome();
                Kea.Shared.Helper.SaveSettings(new Settings
                {
                    LogDirectory = "/tmp/kea-logs",
                    TrackingConsent = false,
                    ActiveProviderId = "openai",
                    ActiveModel = "gpt-4o",
                    AgentMaxIterations = 3,
                    Providers = new List<ProviderSettings>
                    {
                        new ProviderSettings { ProviderId = "openai", ApiKey = "sk-one" },
                        new ProviderSettings { ProviderId = "azure_openai", ApiKey = "az-two",
                            ExtraSettings = new Dictionary<string, string> { ["ApiVersion"] = "2024-10-21" } },
                    }
                });
                return Kea.Shared.Helper.DeserialiseSettings(null);
            });

            Assert.Equal("/tmp/kea-logs", read.LogDirectory);
            Assert.False(read.TrackingConsent);
            Assert.Equal("gpt-4o", read.ActiveModel);
            Assert.Equal(3, read.AgentMaxIterations);
            Assert.Equal("sk-one", read.Providers[0].ApiKey);
            Assert.Equal("az-two", read.Providers[1].ApiKey);
            Assert.Equal("2024-10-21", read.Providers[1].ExtraSettings["ApiVersion"]);

            // A cleared key stays cleared after a restart.
            read.Providers[0].ApiKey = "";
            Kea.Shared.Helper.SaveSettings(read);
            Assert.Null(Kea.Shared.Helper.DeserialiseSettings(null).Providers[0].ApiKey);
        }

        [Fact]
        public void HelperFirstTouchedOffTheUiThreadStaysUsable()
        {
            var domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(TouchHelperOnAThreadWithoutContext); }
            finally { AppDomain.Unload(domain); }
        }

        static void TouchHelperOnAThreadWithoutContext()
        {
            Exception failed = null;
            var thread = new Thread(() =>
            {
                try { Assert.True(Kea.Shared.Helper.IsLocalOrNetworkPath("/tmp")); }
                catch (Exception ex) { failed = ex; }
            });
            thread.Start();
            thread.Join();
            Assert.Null(failed);
        }
    }
}
