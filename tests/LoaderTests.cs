using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Xunit;

namespace Kea.Tests
{
    public class LoaderTests
    {
        [Fact]
        public async Task StartLeavesTheCheckingPlaceholderAsTheGateStaysClosed()
        {
            var items = await UiThread.Run(() => UiThread.Editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .Single(m => m.Text == "View").DropDownItems.OfType<ToolStripMenuItem>().Select(i => (i.Text, i.Enabled)).ToList());

            Assert.NotNull(UiThread.StartLog);
            Assert.Equal(new[] { ("Checking Kea …", false) }, items);

            var infoType = typeof(Loader).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo)));
            var info = (GH_AssemblyInfo)Activator.CreateInstance(infoType, true);
            Assert.Equal(("Kea", KeaInfo.PluginId, "Jordan Ellery"), (info.Name, info.Id, info.AuthorName));
            Assert.StartsWith("Create, describe and modify", info.Description);
        }
    }
}
