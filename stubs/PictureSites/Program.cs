// Stand-in for the two picture sites that the plug-ins read (the desktop site's daily page and the
// photo-of-the-day page); it is neither site. It serves the plainest pages holding what the
// plug-ins look for, computed on each request from the newest picture in a folder, and that
// picture's bytes. The plug-ins keep the real sites' URLs and reach it as their HTTP proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PictureSites
{
    public class Program
    {
        static readonly string[] s_strImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        // dotnet run --project stubs/PictureSites -- <images-folder> <port>
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Picture sites stand-in: serving {0} on port {1}", args[0], args[1]);
            Serve(listener, args[0]);
        }

        // Answers requests until the listener is closed.
        public static void Serve(HttpListener listener, string strFolder)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                Answer(context, strFolder);
            }
        }

        static void Answer(HttpListenerContext context, string strFolder)
        {
            // Today's picture: the newest image file in the folder.
            FileInfo picture = new DirectoryInfo(strFolder).GetFiles()
                .Where(f => s_strImageExtensions.Contains(f.Extension.ToLowerInvariant()))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
            string strName = picture == null ? "" : Uri.EscapeDataString(picture.Name);
            string strTitle = picture == null ? "" : Path.GetFileNameWithoutExtension(picture.Name);
            string strDate = picture == null ? "" : picture.LastWriteTime.ToString("yyyy-MM-dd");
            string strPath = context.Request.Url.AbsolutePath;
            string strPicturePage = "/daily/" + strName + ".html";

            string strPage = null;
            int nStatus = 200;
            if (strPath == "/daily/index")
            {
                string strParts = picture == null ? "" : "<h1>日期：" + strDate + "</h1>"
                    + "<div><div></div><div><ul><li><a href=\"" + strPicturePage + "\">" + strTitle + "</a></li></ul></div></div>";
                strPage = "<div><div></div><div><div></div><div>" + strParts + "</div></div></div>";
            }
            else if (picture != null && strPath == strPicturePage)
            {
                strPage = "<img id=\"s_img\" src=\"/daily/" + strName + "\">";
            }
            else if (picture != null && strPath == "/daily/" + strName)
            {
                // The desktop site gives its pictures only to a request coming from their page.
                if (context.Request.UrlReferrer?.AbsolutePath != strPicturePage)
                {
                    nStatus = 403;
                }
            }
            else if (strPath == "/photography/photo-of-the-day/")
            {
                strPage = picture == null ? "" : "<div id=\"caption\"><p class=\"publication_time\">" + strDate + "</p><h2>" + strTitle + "</h2></div>"
                    + "<div id=\"content_mainA\"><div class=\"download_link\"><a href=\"http://" + context.Request.UserHostName + "/photography/" + strName + "\">Download</a></div></div>";
            }
            else if (picture == null || strPath != "/photography/" + strName)
            {
                nStatus = 404;
            }

            byte[] btBody = new byte[0];
            if (strPage != null)
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                btBody = Encoding.UTF8.GetBytes("<html><body>" + strPage + "</body></html>");
            }
            else if (nStatus == 200)
            {
                btBody = File.ReadAllBytes(picture.FullName);
            }
            context.Response.StatusCode = nStatus;
            context.Response.ContentLength64 = btBody.Length;
            context.Response.OutputStream.Write(btBody, 0, btBody.Length);
            context.Response.Close();
        }
    }
}
