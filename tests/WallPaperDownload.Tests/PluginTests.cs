using System;
using System.Collections.Generic;
using System.IO;
using WallPaper.Download;
using Xunit;

namespace WallPaper.Download.Tests
{
    public class PluginTests
    {
        class RecordingHost : IHost
        {
            public List<string> calls = new List<string>();

            public void OnBeginDownloading() { calls.Add("begin"); }

            public void OnProgressChanged(string strProgress) { calls.Add("progress: " + strProgress); }

            public void OnImageInfoChanged(string strTitle, string strPublicationTime, string strDescription) { calls.Add("image: " + strTitle + " (" + strPublicationTime + ")"); }

            public void OnImagePreviewChanged(string strImageFile) { calls.Add("preview: " + strImageFile); }

            public void OnEndDownloading(string strResultFile) { calls.Add("end: " + strResultFile); }
        }

        [Fact]
        public void StartListsBothPluginsAndInitNeedsAHost()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new string[0]));
                Assert.Equal(1, Program.Main(new[] { "Nothing", "pictures" }));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("DeskCity: 桌面城市", output.ToString());
            Assert.Contains("NatGeoUS: 美国国家地理", output.ToString());

            foreach (IPluginBase plugin in new IPluginBase[] { new DeskCity(), new NatGeoUS() })
            {
                Assert.False(plugin.Init(null));
                Assert.True(plugin.Init(new RecordingHost()));
            }
        }
    }
}
