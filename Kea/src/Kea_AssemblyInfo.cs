using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Kea
{
    internal class Kea_AssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => KeaInfo.PluginName;

        //This is how icons are loaded in Grasshopper -- but not actually shown/displayed here.
        public override Bitmap Icon => null;

        //This is the description used by Grasshopper, do not confuse this with the description that can be seen under the Plug-ins tab in the Grasshopper component selector (for that go and edit the Manifest.yml file)
        public override string Description => KeaInfo.PluginDescription;

        //This must never be changed, ever. Ever, ever.
        public override Guid Id => KeaInfo.PluginId;

        //Your name or company name!
        public override string AuthorName => KeaInfo.PluginAuthorName;

        //Your email, or website URL.
        public override string AuthorContact => KeaInfo.PluginAuthorContact;
    }
}
