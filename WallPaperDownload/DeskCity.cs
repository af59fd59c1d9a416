/*
 * Downloads a site's daily wallpaper for a host application and reports each step through IHost
 * callbacks. StartDownload fetches the daily index page and hands it to ParseImageInfo.
 * ParseImageInfo uses HtmlAgilityPack to read the date and the image-page link, then fetches that
 * page to get the image URL. DownloadImageFile2 then streams the image to disk. Init must succeed
 * before StartDownload, since both share m_host. The Get* methods return fixed descriptive values
 * for the host.
 */
using System;
using System.IO;
using System.Net;
using WallPaper.Download;
using HtmlAgilityPack;

namespace WallPaper.Download
{
    public class DeskCity: IPluginBase
    {
        private IHost m_host;
        private AppDomain domain;
        public string GetName()
        {
            return "桌面城市";
        }
        
        public string GetVersion()
        {
            return "1.0.1.0";
        }
        
        public string GetAuthorName()
        {
            return "bralavo";
        }
        
        public string GetAuthorHomePage()
        {
            return "http://blog.example/bralavo";
        }
        
        public object GetUserTag()
        {
            return "";
        }
        
        public string GetImageSourceURL()
        {
            return @"http://www.deskcity.com/daily/index";
        }

        
        public string GetImageSource()
        {
            return @"http://www.deskcity.com/";
        }
        
        public string GetDescription()
        {
            return "桌面城市(经典桌面资源站)提供经典桌面壁纸,桌面背景,桌面图片,背景图片,风景图片,宽屏壁纸,精美壁纸图库,图片素材,资源光盘,每日一图,手机壁纸下载服务.";
        }
        
        /// <summary>
        /// StartDownload should only be called after this returns true, because it calls m_host
        /// before entering its try block.
        /// </summary>
        public bool Init(IHost host)
        {
            if (host != null)
            {
                m_host = host;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prefixed to the site-relative href and src values read from the pages to build absolute
        /// URLs.
        /// </summary>
        string strSiteRoot = "http://www.deskcity.com";

        /// <summary>
        /// Host callbacks run in a fixed order: begin, progress messages, image info, preview, then
        /// end. OnEndDownloading receives the saved path on success and an empty string otherwise.
        /// </summary>
        public void StartDownload(string strDownloadedImagePath)
        {
            m_host.OnBeginDownloading();
            m_host.OnProgressChanged("正在连接桌面城市...");
            try
            {
                string strPage = FetchPicPage(@"http://www.deskcity.com/daily/index");
                m_host.OnProgressChanged("找到今日图片，正在解读...");

                string strTitle = "";
                string strImageURL = "";
                string strPublicationTime = "";
                string strReferer = "";

                // ParseImageInfo fetches a second page itself, so network or layout failures
                // inside it surface as exceptions handled by the catch below.
                if (ParseImageInfo(strPage, ref strTitle, ref strImageURL, ref strPublicationTime, ref strReferer))
                {
                    m_host.OnImageInfoChanged(strTitle, strPublicationTime, "");

                    m_host.OnProgressChanged("正在下载今日图片...");
                    string strResultFile = "";
                    // The publication time becomes the file-name prefix, and strResultFile
                    // receives the full target path.
                    DownloadImageFile2(strImageURL, strReferer, strDownloadedImagePath, strPublicationTime, ref strResultFile);
                    m_host.OnImagePreviewChanged(strResultFile);
                    m_host.OnProgressChanged("下载完成");

                    m_host.OnEndDownloading(strResultFile);
                }
                else
                {
                    m_host.OnProgressChanged("未找到今日图片的壁纸信息");
                    m_host.OnEndDownloading("");
                }
            }
            catch
            {
                m_host.OnProgressChanged("下载出错");
                m_host.OnEndDownloading("");
            }
        }


        private bool ParseImageInfo(string description, ref string strTitle, ref string strImageURL, ref string strPublicationTime,ref string strReferer)
        {
            HtmlDocument doc = new HtmlDocument();

            doc.LoadHtml(description);

            //Get the root node of the page DOM
            HtmlNode node = doc.DocumentNode;

            // Fixed XPath into the daily page; if the layout changes, dailyNode is null and the
            // next line throws, which StartDownload turns into a download error.
            HtmlNode dailyNode = node.SelectSingleNode(@"//html[1]/body[1]/div[1]/div[2]/div[2]");

            HtmlNode headingNode = dailyNode.SelectSingleNode("h1[1]");
            string strTempInfo = headingNode.InnerText;
            // Takes the ten characters starting at index 3 of the heading text, so a heading
            // shorter than 13 characters throws.
            strPublicationTime = strTempInfo.Substring(3, 10);

            HtmlNode linkNode = dailyNode.SelectSingleNode("div[1]/div[2]/ul[1]/li[1]/a");
            
            strTempInfo = linkNode.Attributes["href"].Value;
            string strImagePageURL = strSiteRoot + strTempInfo;
            strTitle = "";

            // The image page doubles as the Referer header sent with the image request.
            strReferer = strImagePageURL;
            string strImagePage = FetchPicPage(strImagePageURL);

            doc.LoadHtml(strImagePage);

            // Reuses the same HtmlDocument, now loaded with the image page, and reads the src of
            // the element whose id is s_img.
            node = doc.GetElementbyId("s_img");
            strTempInfo = node.Attributes["src"].Value;

            strImageURL = strSiteRoot + strTempInfo;

            return true;
        }

        private bool DownloadImageFile2(string strImageURL, string strRerferer,string strDownloadedImagePath, string strFileName, ref string strResultFile)
        {
            Uri uri = new Uri(strImageURL);
            int nlen = uri.Segments.Length;
            string nameOfImageFile = "";
            
            if (nlen > 0)
            {
                nameOfImageFile = strFileName + "_" + uri.Segments[nlen - 1];
            }
            else
            {
                nameOfImageFile = strFileName + ".jpg";
            }

            strResultFile = Path.Combine(strDownloadedImagePath, nameOfImageFile);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(strImageURL);
            httpRequest.Referer = strRerferer;

            using HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            // ContentLength is -1 when the server sends no length header, so the size check below
            // cannot match and the file is written again.
            long lLenths = httpResponse.ContentLength;

            bool bUpToDate = false;
            // An existing file counts as up to date when its byte length equals the response
            // length; its contents are not compared.
            if (File.Exists(strResultFile))
            {
                FileInfo fi = new FileInfo(strResultFile);
                if (fi.Length == lLenths)
                {
                    m_host.OnProgressChanged("图片已存在，无须更新");
                    bUpToDate = true;
                }
            }
            if (!bUpToDate)
            {
                m_host.OnProgressChanged(string.Format("正在下载图片({0}/{1})", 0, lLenths));

                using System.IO.Stream readstream = httpResponse.GetResponseStream();
                using System.IO.Stream writestream = new System.IO.FileStream(strResultFile, System.IO.FileMode.Create);
                long lSum = 0;
                byte[] btBuffer = new byte[1024];
                // Copies in 1 KB chunks and reports whole kilobytes after each one. For example, a
                // 2500-byte image reads 1024, 1024 and 452 bytes, reporting 1K, 2K and 2K of 2K.
                int i = readstream.Read(btBuffer, 0, btBuffer.Length);
                while (i > 0)
                {
                    lSum = i + lSum;
                    writestream.Write(btBuffer, 0, i);
                    m_host.OnProgressChanged(string.Format("正在下载图片({0}K/{1}K)", lSum / 1024, lLenths / 1024));
                    i = readstream.Read(btBuffer, 0, btBuffer.Length);
                }

                writestream.Close();
                readstream.Close();
            }
            httpResponse.Close();
            return true;
        }

        /// <summary>
        /// Reads the whole response into one string through a StreamReader with its default UTF-8
        /// decoding and BOM detection.
        /// </summary>
        private string FetchPicPage(string strPageURL)
        {
            string strPage = "";

            WebClient client = new WebClient();
            using (Stream stream = client.OpenRead(strPageURL))
            {
                System.IO.StreamReader sr = new StreamReader(stream);
                strPage = sr.ReadToEnd();
                sr.Close();
                stream.Close();
            }

            return strPage;
        }
    }
}
