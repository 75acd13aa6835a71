using System;
using System.Linq;
using Grasshopper.Kernel;
using Xunit;

namespace Kea.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void StartLeavesTheCheckingPlaceholderAsTheGateStaysClosed()
        {
            Assert.NotNull(UiThread.StartLog);
            Assert.Equal(new[] { ("Checking Kea …", false) }, UiThread.StartViewMenu);

            var infoType = typeof(Loader).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo)));
            var info = (GH_AssemblyInfo)Activator.CreateInstance(infoType, true);
            Assert.Equal(("Kea", KeaInfo.PluginId, "Jordan Ellery"), (info.Name, info.Id, info.AuthorName));
            Assert.StartsWith("Create, describe and modify", info.Description);
        }
    }
}
