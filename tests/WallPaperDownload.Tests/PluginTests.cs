/*
 * Tests both plug-ins and the console program against pages served from a temporary folder. xUnit
 * builds a new instance for each test, so the constructor gives each test its own picture and
 * download folders and its own server thread, and routes all WebRequest traffic to that server.
 * Dispose closes the listener, which ends the Serve loop, and deletes both folders. Each test
 * drives a plug-in through RecordingHost, then checks the recorded calls and the bytes of the
 * saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WallPaper.Download;
using Xunit;

namespace WallPaper.Download.Tests
{
    // One class, so its tests run one after another: each points the process-wide
    // WebRequest.DefaultWebProxy at its own stand-in of the picture sites.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Turns each host call into one string in order, so tests can compare the exact sequence
        /// and the last entry.
        /// </summary>
        class RecordingHost : IHost
        {
            public List<string> calls = new List<string>();

            public void OnBeginDownloading() { calls.Add("begin"); }

            public void OnProgressChanged(string strProgress) { calls.Add("progress: " + strProgress); }

            public void OnImageInfoChanged(string strTitle, string strPublicationTime, string strDescription) { calls.Add("image: " + strTitle + " (" + strPublicationTime + ")"); }

            public void OnImagePreviewChanged(string strImageFile) { calls.Add("preview: " + strImageFile); }

            public void OnEndDownloading(string strResultFile) { calls.Add("end: " + strResultFile); }
        }

        readonly string strPictures = Directory.CreateTempSubdirectory().FullName;
        readonly string strDownloads = Directory.CreateTempSubdirectory().FullName;
        readonly HttpListener listener = new HttpListener();

        public PluginTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://+:" + nPort + "/");
            listener.Start();
            // A background thread does not keep the test process alive; Serve returns once Dispose
            // closes the listener.
            new Thread(() => PictureSites.Program.Serve(listener, strPictures)) { IsBackground = true }.Start();
            // The plug-ins keep the sites' own URLs, so the proxy is what sends their requests to
            // this listener.
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:" + nPort);
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(strPictures, true);
            Directory.Delete(strDownloads, true);
        }

        byte[] WritePicture(string strName)
        {
            byte[] btPicture = new byte[3000];
            // The fixed seed makes the 3000 bytes the same on every run; the server returns them
            // as they are, so byte equality shows the plug-in saved the file unchanged.
            new Random(7).NextBytes(btPicture);
            File.WriteAllBytes(Path.Combine(strPictures, strName), btPicture);
            return btPicture;
        }

        RecordingHost Download(IPluginBase plugin)
        {
            RecordingHost host = new RecordingHost();
            // Init must succeed when a real host is given; the first test also checks that it
            // fails when the host is null.
            Assert.True(plugin.Init(host));
            plugin.StartDownload(strDownloads);
            return host;
        }

        [Fact]
        public void ProgramListsBothPluginsAndInitNeedsAHost()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main writes to Console.Out, which is redirected here so the plug-in list can be
                // searched and the real console restored afterwards.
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

        [Fact]
        public void DeskCitySavesTodaysPictureOnceByDate()
        {
            byte[] btPicture = WritePicture("sunrise.jpg");
            // The server dates the picture by its last write time in yyyy-MM-dd form, so the
            // expected file name is that date, an underscore, then the picture's name.
            string strDate = File.GetLastWriteTime(Path.Combine(strPictures, "sunrise.jpg")).ToString("yyyy-MM-dd");
            string strFile = Path.Combine(strDownloads, strDate + "_sunrise.jpg");

            RecordingHost host = Download(new DeskCity());
            Assert.Equal("begin", host.calls[0]);
            // The two spaces come from an empty title: the test expects DeskCity to report only
            // the date.
            Assert.Contains("image:  (" + strDate + ")", host.calls);
            Assert.Contains("preview: " + strFile, host.calls);
            Assert.Equal("end: " + strFile, host.calls[host.calls.Count - 1]);
            Assert.Equal(btPicture, File.ReadAllBytes(strFile));

            // A second run with the file already saved should report the plug-in's already-exists
            // progress message and still end with the same file.
            host = Download(new DeskCity());
            Assert.Contains("progress: 图片已存在，无须更新", host.calls);
            Assert.Equal("end: " + strFile, host.calls[host.calls.Count - 1]);
        }

        [Fact]
        public void NatGeoUSSavesTodaysPictureWithItsTitle()
        {
            byte[] btPicture = WritePicture("lake.png");
            string strDate = File.GetLastWriteTime(Path.Combine(strPictures, "lake.png")).ToString("yyyy-MM-dd");
            string strFile = Path.Combine(strDownloads, "lake.png");

            RecordingHost host = Download(new NatGeoUS());
            Assert.Contains("image: lake (" + strDate + ")", host.calls);
            Assert.Equal("end: " + strFile, host.calls[host.calls.Count - 1]);
            Assert.Equal(btPicture, File.ReadAllBytes(strFile));
        }

        [Fact]
        public void NoPictureTodayEndsWithoutAFile()
        {
            // No picture is written, so the server's index and photo pages carry no picture, and
            // each plug-in should end with its error message and an empty result file.
            RecordingHost host = Download(new DeskCity());
            Assert.Equal(new[] { "progress: 下载出错", "end: " }, host.calls.GetRange(host.calls.Count - 2, 2));

            host = Download(new NatGeoUS());
            Assert.Equal(new[] { "progress: 未找到今日图片的壁纸信息", "end: " }, host.calls.GetRange(host.calls.Count - 2, 2));
        }
    }
}
