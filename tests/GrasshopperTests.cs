/*
 * Exercises the plug-in against the stubbed Grasshopper and script components for Rhino 7.0, 8.10
 * and 8.18. Each test opens a new chat session through ChatWindows, drives the window or the
 * bridge on the UI thread with UiThread.Run, and reads components back with
 * ScriptComponentUtilities.BuildContext. Replies come from the Llm test server that the provider's
 * base URL points at. The assertions check the created or updated component's type, code, ports,
 * wires, group and persistent data, the undo and redo buttons, agent mode's recap, and the chat
 * restored from a saved document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Kea.Shared;
using Xunit;

namespace Kea.Tests
{
    public class GrasshopperTests
    {
        /// <summary>
        /// One provider, openai, with Llm.Key and a base URL of Llm.Url plus /openai/v1. Because
        /// the settings hold a provider, Open waits until the window has chosen its default
        /// provider.
        /// </summary>
        static Settings OpenAi() => new Settings { Providers = { ChatWindows.Provider("openai", "/openai/v1") }, ActiveProviderId = "openai" };

        /// <summary>
        /// Passing null as the second argument reads the component's code, inputs and outputs into
        /// a ScriptContext, and the tests inspect components only through it.
        /// </summary>
        static ScriptContext Read(IGH_Component c) => ScriptComponentUtilities.BuildContext(c, null);
        /// <summary>
        /// Flattens the last-read ports into one string. For example, inputs a (double, item) and b
        /// (int, list) with output total give a:double:item,b:int:list -&gt; total.
        /// </summary>
        static string Ports(ScriptContext c) => string.Join(",", c.LastReadInputs.Select(i => $"{i.Name}:{i.TypeHint}:{i.ParamAccessStr}")) + " -> " + string.Join(",", c.LastReadOutputs.Select(o => o.Name));

        /// <summary>A script component made from a reply while nothing is selected, as in a previous chat.</summary>
        static Task<IGH_Component> Create(string language, string code) => UiThread.Run(() =>
        {
            // With nothing selected, Apply places a new component. It has a double item input a,
            // an int item input b and one double output total, which the update test wires up
            // before replacing them.
            ChatWindows.Bridge.Apply(new ActionablePayload
            {
                Language = language, Code = code, NickName = "Adder", Documentation = "Adds a and b.",
                Inputs = { new ScriptInput { Name = "a", TypeHint = "double", ParamAccessStr = "item" }, new ScriptInput { Name = "b", TypeHint = "int", ParamAccessStr = "item" } },
                Outputs = { new ScriptOutput { Name = "total", TypeHint = "double" } }
            });
            // Single throws unless exactly one scripting component is on the canvas, so any
            // duplicate placed by Apply would fail here.
            return ChatWindows.Component();
        });

        /// <summary>
        /// The expected type for each version: Rhino 7 gets ScriptComponents' C# component or
        /// ZuiPythonComponent, and Rhino 8 gets the RhinoCodePluginGH component of that language.
        /// </summary>
        [Theory]
        [InlineData("7.0", "C#", "Component_CSNET_Script")]
        [InlineData("7.0", "Python", "ZuiPythonComponent")]
        [InlineData("8.10", "C#", "CSharpComponent")]
        [InlineData("8.10", "IronPython", "IronPython2Component")]
        [InlineData("8.10", "Python", "Python3Component")]
        [InlineData("8.18", "C#", "CSharpComponent")]
        [InlineData("8.18", "IronPython", "IronPython2Component")]
        [InlineData("8.18", "Python", "Python3Component")]
        public async Task AReplyWithNothingSelectedCreatesAComponentInItsLanguage(string rhino, string language, string type)
        {
            var window = await ChatWindows.Open(OpenAi(), rhino: rhino);
            await window.Send($"Make a {language} component with inputs a:double, b:int:list and output total");

            var component = ChatWindows.Component();
            var context = await UiThread.Run(() => Read(component));
            Assert.Equal((type, true), (component.GetType().Name, component.Attributes.Selected));
            // The code ends with the reply's line, which ends in a semicolon only for C#.
            Assert.EndsWith("total = a + b" + (language == "C#" ? ";" : ""), context.LastReadCode);
            // For Rhino 8.10 C#, the hints read back are .NET full type names. Every other case
            // gives the short names.
            var (a, b) = rhino == "8.10" && language == "C#" ? ("System.Double", "System.Int32") : ("double", "int");
            Assert.Equal($"a:{a}:item,b:{b}:list -> total", Ports(context));
            // Once the component is made, the chat adds a line starting with Generated.
            await window.Until(() => window.Lines().Any(l => l.StartsWith("Generated ")));
        }

        [Theory]
        [InlineData("7.0", "ironpython")]
        [InlineData("8.10", "csharp8")]
        [InlineData("8.18", "python3")]
        public async Task AReplyUpdatesTheSelectedComponentKeepingWiresGroupAndDefaults(string rhino, string language)
        {
            var window = await ChatWindows.Open(OpenAi(), rhino: rhino);
            var component = await Create(language, "total = a + b");
            // Plain parameters: n will feed input a, t will feed input b, and r will receive
            // output total.
            var (number, text, recipient) = (new GH_Param { Name = "n" }, new GH_Param { Name = "t" }, new GH_Param { Name = "r" });
            var group = new GH_Group();
            // Persistent data for input a in two branches, {0;0} holding 1.5 and {0;1} holding
            // 2.5, which the update must carry over.
            var tree = new GH_Structure<IGH_Goo>();
            tree.Append(new GH_Number(1.5), new GH_Path(0, 0));
            tree.Append(new GH_Number(2.5), new GH_Path(0, 1));
            await UiThread.Run(() =>
            {
                var doc = Instances.ActiveCanvas.Document;
                foreach (var o in new IGH_DocumentObject[] { number, text, recipient, group }) doc.AddObject(o, false);
                component.Params.Input[0].AddSource(number);
                component.Params.Input[1].AddSource(text);
                recipient.AddSource(component.Params.Output.Single(o => o.Name == "total"));
                ((GH_Param)component.Params.Input[0]).SetPersistentData(tree);
                group.AddObject(component.InstanceGuid);
                return 0;
            });
            // Two clicks, first with nothing selected and then with the component selected, so the
            // window sees the component newly selected.
            await ChatWindows.Select(null);
            await ChatWindows.Select(component);

            var context = await UiThread.Run(() => ChatWindows.Bridge.GetCurrentContext());
            // The context reports csharp8 for 8.10, python3 for the python3 case and ironpython
            // otherwise, such as 7.0 with ironpython. The documentation is the payload's.
            Assert.Equal((rhino == "8.10" ? "csharp8" : language == "python3" ? "python3" : "ironpython", "Adds a and b."), (context.Language, context.ActionSequence.Current.Documentation));
            Assert.Contains("total = a + b", context.LastReadCode);

            // The prompt renames the component, turns b into a string list and adds an input c.
            await window.Send("Rename it named Sum with inputs a:double, b:string:list, c and output total");
            var updated = ChatWindows.Component();
            var read = await UiThread.Run(() => Read(updated));
            // The same InstanceGuid shows the component was updated in place, and it takes the new
            // nickname and documentation.
            Assert.Equal((component.InstanceGuid, "Sum", "Gives total from a, b, c."), (updated.InstanceGuid, updated.NickName, read.ActionSequence.Current.Documentation));
            // Replacing // with # lets one check match both C# and Python comment lines.
            Assert.Contains("# Rename it named Sum", read.LastReadCode.Replace("//", "#"));
            Assert.StartsWith("a:", Ports(read));
            // The hints of b and c are taken from what was read, so only their names, access and
            // order are fixed here.
            Assert.EndsWith(",b:" + read.LastReadInputs[1].TypeHint + ":list,c:" + read.LastReadInputs[2].TypeHint + ":item -> total", Ports(read));
            // Input a keeps its wire from n, while b, now a string list, has no source left.
            Assert.Equal(new[] { number }, updated.Params.Input[0].Sources);
            Assert.Empty(updated.Params.Input[1].Sources);
            // The wire from output total to r and the group membership both survive the update.
            Assert.Equal(new[] { updated.Params.Output.Single(o => o.Name == "total") }, recipient.Sources);
            Assert.Contains(updated.InstanceGuid, group.ObjectIDs);
            var kept = ((GH_Param)updated.Params.Input[0]).PersistentData;
            // The tree comes back with both branches and their values in order.
            Assert.Equal(new[] { "{0;0}:1.5", "{0;1}:2.5" }, kept.Paths.SelectMany(p => kept.get_Branch(p).Select(v => $"{p}:{v}")));
        }

        [Theory]
        [InlineData("7.0")]
        [InlineData("8.10")]
        [InlineData("8.18")]
        public async Task UndoAndRedoStepThroughTheAppliedStates(string rhino)
        {
            var window = await ChatWindows.Open(OpenAi(), rhino: rhino);
            await window.Send("Make a C# component with inputs a, b and output total");
            await window.Send("Keep only inputs a and output total");
            // Undo and redo buttons are the ones whose text holds a bracket, and a trailing -
            // marks a disabled one. After two sends this gives ↶ (1) ↷ (0)-: one step back and
            // none forward.
            string History() => string.Join(" ", window.Page("Chat").Children.OfType<Eto.Forms.Button>().Where(b => b.Text.Contains("(")).Select(b => b.Text + (b.Enabled ? "" : "-")));
            async Task<string> Code() => (await UiThread.Run(() => Read(ChatWindows.Component()))).LastReadCode;
            Assert.Equal("↶ (1) ↷ (0)-", await UiThread.Run(History));

            await UiThread.Run(() => { window.Button("↶ (1)").PerformClick(); return 0; });
            Assert.Contains("// Make a C# component", await Code());
            Assert.Equal("↶ (0)- ↷ (1)", await UiThread.Run(History));
            await UiThread.Run(() => { window.Button("↷ (1)").PerformClick(); return 0; });
            Assert.Contains("// Keep only inputs a", await Code());

            // A redo with nothing ahead, then more undos than there are earlier states, must leave
            // the first applied state in place.
            await UiThread.Run(() => { ChatWindows.Bridge.Redo(); ChatWindows.Bridge.Undo(); ChatWindows.Bridge.Undo(); ChatWindows.Bridge.Undo(); return 0; });
            Assert.Contains("// Make a C# component", await Code());

            // A component placed by hand, with no script yet, has no state to step back to.
            var empty = (IGH_Component)Activator.CreateInstance(Type.GetType(rhino == "7.0" ? "ScriptComponents.Component_CSNET_Script, ScriptComponents" : "RhinoCodePluginGH.Components.CSharpComponent, RhinoCodePluginGH"));
            await UiThread.Run(() => Instances.ActiveCanvas.Document.AddObject(empty, false));
            await ChatWindows.Select(empty);
            await UiThread.Run(() => { ChatWindows.Bridge.Undo(); ChatWindows.Bridge.Redo(); return 0; });
            // Undo and redo on a hand-placed component with no history must not log an EXCEPTION.
            Assert.DoesNotContain("EXCEPTION", ChatWindows.Log());
        }

        [Fact]
        public void CuttingTheSequenceBelowItsCurrentStateStepsBackToItsLast()
        {
            // Three pushes give states a, b and c, with c current.
            var sequence = new ScriptActionSequence();
            foreach (var code in new[] { "a", "b", "c" }) sequence.Push(new ActionablePayload { Code = code });
            // Cutting after index 0 leaves only a, so a becomes current and Undo gives null
            // because nothing lies before it.
            sequence.RemoveAfter(0);
            Assert.Equal(("a", null), (sequence.Current.Code, sequence.Undo()));
        }

        [Fact]
        public void AFreeSpotLeavesTheMarginPastTheObjectInTheWay()
        {
            var inTheWay = new GH_Param();
            inTheWay.CreateAttributes();
            // The blocker spans x from -20 to 30, since its width is 50.
            inTheWay.Attributes.Bounds = new System.Drawing.RectangleF(-20, -30, 50, 60);
            // The placed item is 100 wide with a margin of 20. Its centre lands past the blocker's
            // right edge by the margin plus half its width: 30 + 20 + 50 = 100.
            var centre = Kea.Helper.FindNonOverlappingPosition(0, 0, new System.Drawing.RectangleF(0, 0, 100, 60), new[] { inTheWay }, 20);
            Assert.Equal(30 + 20 + 50, centre);
        }

        [Fact]
        public async Task AnEarlierDiagnosticsRequestTimingOutLeavesTheNewerOneWaiting()
        {
            await ChatWindows.Open(OpenAi());
            await Create("python3", "total = a + b");
            // With solutions switched off, no solve can happen, so the 500 ms request has to time
            // out.
            GH_Document.EnableSolutions = false;
            try
            {
                var (older, newer) = await UiThread.Run(() => (ChatWindows.Bridge.RecomputeAndGetDiagnosticsAsync(500, default), ChatWindows.Bridge.RecomputeAndGetDiagnosticsAsync(10000, default)));
                Assert.True((await older).TimedOut);
                GH_Document.EnableSolutions = true;
                // Switching solutions back on and solving shows that the 10 s request was still
                // waiting and saw the solve, so the earlier timeout did not end it.
                await UiThread.Run(() => { Instances.ActiveCanvas.Document.NewSolution(false); return 0; });
                Assert.True((await newer).SolveObserved);
            }
            finally { GH_Document.EnableSolutions = true; }
        }

        [Theory]
        [InlineData("7.0")]
        [InlineData("8.10")]
        [InlineData("8.18")]
        public async Task AgentModeFeedsDiagnosticsBackUntilNoneRemainOrTheIterationsRunOut(string rhino)
        {
            // Two runs. With 2 iterations and an error that never goes away, the recap reads 1 →
            // 1. With 8 iterations and code fixed once it holds Please fix, the run ends after 2
            // with 1 → 0.
            foreach (var (maxIterations, fixable, recap) in new[] { (2, false, "Finished 2 iterations. Errors: 1 → 1."), (8, true, "Finished 2 iterations. Errors: 1 → 0.") })
            {
                var settings = OpenAi();
                settings.UseAgentMode = true;
                settings.AgentMaxIterations = maxIterations;
                var window = await ChatWindows.Open(settings, rhino: rhino);
                var requests = Llm.Server.Requests.Count;
                await UiThread.Run(() =>
                {
                    // A script error, as running the component would report, until the code is fixed.
                    var doc = Instances.ActiveCanvas.Document = new GH_Document();
                    // After each solution, the scripting component gets the NameError unless it
                    // already has an error or, in the fixable run, its code holds Please fix.
                    doc.SolutionEnd += (_, __) =>
                    {
                        var c = doc.Objects.OfType<GH_Component>().FirstOrDefault(o => o.IsScriptingComponent());
                        if (c != null && !c.RuntimeMessages(GH_RuntimeMessageLevel.Error).Any() && !(fixable && Read(c).LastReadCode.Contains("Please fix")))
                            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "NameError: name 'q' is not defined");
                    };
                    return 0;
                });

                await window.Send("Make a Python component with inputs a and output total", recap);
                // Exactly two requests: the user's prompt and one fix-up carrying the diagnostics.
                Assert.Equal(2, Llm.Server.Requests.Count - requests);
                // The component's code, as read back, contains the diagnostic tagged [compile].
                Assert.Contains("[compile] NameError: name 'q' is not defined", (await UiThread.Run(() => Read(ChatWindows.Component()))).LastReadCode);

                // ▸ expands the automatic fix-up prompt into the chat, and ▾ collapses it again.
                await UiThread.Run(() => { window.Button("▸").PerformClick(); return 0; });
                Assert.Contains(await UiThread.Run(() => window.Lines()), l => l.StartsWith("Please fix the script component"));
                await UiThread.Run(() => { window.Button("▾").PerformClick(); return 0; });
                Assert.DoesNotContain(await UiThread.Run(() => window.Lines()), l => l.StartsWith("Please fix the script component"));
            }
        }

        [Theory]
        [InlineData("7.0")]
        [InlineData("8.10")]
        [InlineData("8.18")]
        public async Task AComponentsChatIsRestoredWhenSelectedCutToTheLastSave(string rhino)
        {
            var window = await ChatWindows.Open(OpenAi(), rhino: rhino);
            var saved = Path.GetTempFileName();
            await UiThread.Run(() => Instances.ActiveCanvas.Document = new GH_Document { FilePath = saved });
            await window.Send("Make a C# component with inputs a and output total");
            // The file's write time marks the save. The 1.1 s delay puts the second send clearly
            // after it.
            File.SetLastWriteTimeUtc(saved, DateTime.UtcNow);
            await Task.Delay(1100);
            await window.Send("After the save, inputs b");

            // keepDocument keeps the canvas and its component while a new window and session
            // start.
            window = await ChatWindows.Open(OpenAi(), rhino: rhino, keepDocument: true);
            await ChatWindows.Select(null);
            await ChatWindows.Select(ChatWindows.Component());
            // The chat shows three lines, the prompt from before the save, its reply and the
            // Generated note; the exchange after the save is cut.
            await window.Until(() => window.Lines().Count == 3);
            var lines = await UiThread.Run(() => window.Lines());
            Assert.Equal("Make a C# component with inputs a and output total", lines[0]);
            Assert.StartsWith("Here is a csharp", lines[1]);
            Assert.StartsWith("Generated C# script with 1 input ", lines[2]);
        }
    }
}
