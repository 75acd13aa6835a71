using Xunit;

namespace Kea.Tests
{
    public class PythonHeaderTests
    {
        [Fact]
        public void DescriptionAndConnectionStringRoundTripInsideTheScript()
        {
            var code = "import math\na = math.pi";
            var withHeader = PythonHeaderUtils.InsertConnectionString(PythonHeaderUtils.InsertMarkdown(code, "Gives pi.\nTwo lines."), "lib://x");
            var replaced = PythonHeaderUtils.InsertMarkdown(withHeader, "Newer.");

            Assert.Equal(("Gives pi.\nTwo lines.", "lib://x"), (PythonHeaderUtils.ReadInitialMarkdown(withHeader), PythonHeaderUtils.ReadConnectionString(withHeader)));
            Assert.Equal(("Newer.", "lib://x"), (PythonHeaderUtils.ReadInitialMarkdown(replaced), PythonHeaderUtils.ReadConnectionString(replaced)));
            Assert.Equal(code, PythonHeaderUtils.RemoveHeader(replaced).Replace("\r\n", "\n"));
            Assert.Null(PythonHeaderUtils.ReadConnectionString(code));
        }
    }
}
