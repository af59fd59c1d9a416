/*
 * Runs the plug-ins from the command line and maps the result to an exit code. With exactly two
 * arguments, Main picks the first plug-in whose class name or GetName value equals the first
 * argument, makes sure the folder exists, gives the plug-in a ConsoleHost through Init and starts
 * the download. The ConsoleHost prints each report and keeps the result file from
 * OnEndDownloading, which Main then reads for the exit code. Any other argument list, or a name
 * that matches nothing, prints the usage text and the plug-in list.
 */
using System;
using System.IO;

namespace WallPaper.Download
{
    /// <summary>
    /// The console program: with no arguments it lists the plug-ins; with a plug-in and a folder it
    /// runs that plug-in's download into the folder, writing each step the plug-in reports.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            IPluginBase[] plugins = { new DeskCity(), new NatGeoUS() };
            if (args.Length == 2)
            {
                foreach (IPluginBase plugin in plugins)
                {
                    // Either the class name, such as "DeskCity", or the plug-in's own display name
                    // selects it, and the first match in array order wins.
                    if (args[0] == plugin.GetType().Name || args[0] == plugin.GetName())
                    {
                        // Does nothing if the folder already exists, so the same folder can be
                        // reused across runs.
                        Directory.CreateDirectory(args[1]);
                        ConsoleHost host = new ConsoleHost();
                        plugin.Init(host);
                        plugin.StartDownload(args[1]);
                        // strResultFile starts as "", so the exit code is 1 both when the plug-in
                        // reports no file and when it never calls OnEndDownloading.
                        return host.strResultFile == "" ? 1 : 0;
                    }
                }
            }

            Console.WriteLine("Usage: WallPaperDownload [<plug-in> <folder>]");
            foreach (IPluginBase plugin in plugins)
            {
                Console.WriteLine();
                Console.WriteLine("{0}: {1} {2}", plugin.GetType().Name, plugin.GetName(), plugin.GetVersion());
                Console.WriteLine("  author: {0} ({1})", plugin.GetAuthorName(), plugin.GetAuthorHomePage());
                Console.WriteLine("  source: {0} ({1})", plugin.GetImageSource(), plugin.GetImageSourceURL());
                Console.WriteLine("  {0}", plugin.GetDescription());
            }
            // Also reached with two arguments that name no plug-in, so {"Nothing", "pictures"}
            // lists the plug-ins and returns 1; only an empty argument list returns 0.
            return args.Length == 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// The console program's host: one line for each call a plug-in makes.
    /// </summary>
    class ConsoleHost : IHost
    {
        public string strResultFile = "";

        public void OnBeginDownloading()
        {
            Console.WriteLine("begin");
        }

        public void OnProgressChanged(string strProgress)
        {
            Console.WriteLine("progress: {0}", strProgress);
        }

        public void OnImageInfoChanged(string strTitle, string strPublicationTime, string strDescription)
        {
            Console.WriteLine("image: {0} ({1})", strTitle, strPublicationTime);
        }

        public void OnImagePreviewChanged(string strImageFile)
        {
            Console.WriteLine("preview: {0}", strImageFile);
        }

        public void OnEndDownloading(string strResultFile)
        {
            this.strResultFile = strResultFile;
            Console.WriteLine("end: {0}", strResultFile);
        }
    }
}
