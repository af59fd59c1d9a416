/*
 * Downloads a daily photo and saves it into a given folder, reporting each step to a host object.
 * Init must first store a non-null host, because StartDownload reports progress through m_host
 * before and after every step. StartDownload fetches the whole photo page as a string and reads
 * the title and publication time from the element with id "caption". It finds the download link
 * under "content_mainA" and streams the image to disk, named after the last segment of the link.
 * An existing file whose length equals the server's reported length is kept instead of downloaded
 * again.
 */
using System;
using System.Net;
using System.IO;
using HtmlAgilityPack;

namespace WallPaper.Download
{
    public class NatGeoUS : IPluginBase, IPlugin
    {
        /// <summary>
        /// Assigned only by a successful Init; until then it is null and StartDownload would throw
        /// on its first host call.
        /// </summary>
        private IHost m_host;
        private AppDomain domain;
        // 获得下载图片的名称
        public string GetName()
        {
            return "美国国家地理";
        }

        // 获得当前版本号
        public string GetVersion()
        {
            return "1.0.0.0";
        }
        
        // 获得插件作者
        public string GetAuthorName()
        {
            return "plugin_author";
        }

        // 获得作者主页
        public string GetAuthorHomePage()
        {
            return "http://author.example/blog";
        }

        // 预留标签
        public object GetUserTag()
        {
            // Returns an empty string, not null.
            return "";
        }

        // 获得当前图片描述页的URL
        public string GetImageSourceURL()
        {
            return "http://photography.nationalgeographic.com/photography/photo-of-the-day/";
        }

        // 获得图片来源
        public string GetImageSource()
        {
            return "http://photography.nationalgeographic.com/";
        }

        // 获得图片的描述
        public string GetDescription()
        {
            return "美国国家地理网站每个月都会从全球摄影师所拍摄到的作品当中挑选出部分令人惊叹的图片，"
                + "并且编辑整理成“世界万象集锦”，旨在为读者展现全球各地独特的风景及文化。";
        }

        // 初始化
        public bool Init(IHost host)
        {
            // A null host makes Init return false and leaves any earlier host in place.
            if (host != null)
            {
                m_host = host;
            }
            else
            {
                return false;
            }
            return true;
        }

        // 开始下载壁纸
        public void StartDownload(string strDownloadedImagePath)
        {
            // 下载操作开始
            m_host.OnBeginDownloading();
         
            // 连接图片网站
            m_host.OnProgressChanged("正在连接国家地理...");
            // Nothing here catches network or parsing exceptions, so they propagate to the caller
            // of StartDownload.
            string image_page = FetchPicPage();
            m_host.OnProgressChanged("找到今日图片，正在解读...");

            // 解析出今日图片信息
            string title;
            string URL;
            string pubTime;
            // 如果解析出壁纸信息
            if (ParseImageInfo2(image_page, out title, out URL, out pubTime))
            {
                // 当图片信息发生变化
                m_host.OnImageInfoChanged(title, pubTime, "");

                // 下载图片到本地
                m_host.OnProgressChanged("正在下载今日图片...");
                string resultFile;
                // The returned bool is not checked; resultFile is the path inside
                // strDownloadedImagePath, whether freshly written or already present.
                DownloadImageFile2(URL, strDownloadedImagePath, out resultFile);
                // 告诉宿主程序图片下载完毕
                m_host.OnImagePreviewChanged(resultFile);
                m_host.OnProgressChanged("下载完成");
                // 通知宿主程序下载完毕
                m_host.OnEndDownloading(resultFile);            
            }
            else
            {
                m_host.OnProgressChanged("未找到今日图片的壁纸信息");
                // An empty path tells the host that no file was produced.
                m_host.OnEndDownloading("");
            }
        }

        /// <summary>
        /// Returns true only when publication time, title and image link were all found; the out
        /// values stay "" for any part not found.
        /// </summary>
        private bool ParseImageInfo2(string description, out string strTitle, out string strImageURL, out string strPublicationTime)
        {
            bool bPubTime = false;
            bool bTitle = false;
            strTitle = "";
            strImageURL = "";
            strPublicationTime = "";
            HtmlDocument htmlDoc = new HtmlDocument();
            // 解析出图像发布时间与标题
            htmlDoc.LoadHtml(description);
            HtmlNode container = htmlDoc.GetElementbyId("caption");
            if (container != null)
            {
                // Only direct children of the caption element are examined, in document order, so
                // the first matching child wins for each field.
                foreach (HtmlNode navNode in container.ChildNodes)
                {
                    if (bPubTime == false && navNode.HasAttributes)
                    {
                        foreach (HtmlAttribute att in navNode.Attributes)
                        {
                            // The class value must equal "publication_time" exactly; a class list
                            // containing it among other names does not match.
                            if (att.Name == "class" && att.Value == "publication_time")
                            {
                                bPubTime = true;
                                strPublicationTime = navNode.InnerText;
                                break;
                            }
                        }
                    }

                    if (bTitle == false && navNode.Name.Equals("h2", StringComparison.OrdinalIgnoreCase))
                    {
                        bTitle = true;
                        strTitle = navNode.InnerText;
                    }
                    // Stops scanning once both fields are filled.
                    if (bPubTime && bTitle)
                        break;
                }
            }
            // 解析出图像URL路径
            container = htmlDoc.GetElementbyId("content_mainA");
            bool bURL = false;
            if (container != null)
            {
                bURL = FoundImageURLInHtmlNode(container, out strImageURL);
            }

            return bPubTime && bTitle && bURL;
        }

        /// <summary>
        /// Searches depth-first in pre-order: the node itself is checked, then each child in
        /// document order, returning the first href found. Only direct &lt;a&gt; children of an
        /// element whose class is exactly "download_link" are checked.
        /// </summary>
        private bool FoundImageURLInHtmlNode(HtmlNode navNode, out string strImageURL)
        {
            bool bURL = false;
            strImageURL = "";

            if (navNode.HasAttributes)
            {
                foreach (HtmlAttribute att in navNode.Attributes)
                {
                    if (att.Name == "class" && att.Value == "download_link")
                    {
                        foreach (HtmlNode node in navNode.ChildNodes)
                        {
                            if (node.Name == "a")
                            {
                                foreach (HtmlAttribute att1 in node.Attributes)
                                {
                                    if (att1.Name == "href")
                                    {
                                        bURL = true;
                                        strImageURL = att1.Value;
                                        break;
                                    }
                                }
                            }
                            if (bURL)
                                break;
                        }
                    }
                }
            }
            if (bURL)
                return bURL;
            
            foreach (HtmlNode node in navNode.ChildNodes)
            {
                // Each recursive call resets strImageURL to "", so a failed search leaves it
                // empty.
                bURL = FoundImageURLInHtmlNode(node, out strImageURL);
                if (bURL)
                    break;
            }
            return bURL;
        }
        
        // 下载图片
        private bool DownloadImageFile2(string strImageURL, string strDownloadedImagePath, out string strResultFile)
        {
            // 得到文件名
            string strFilename;
            // Takes everything after the last '/', e.g. ".../photos/big.jpg" gives "big.jpg"; with
            // no '/' LastIndexOf is -1 and the whole string is kept. A query string stays
            // attached, e.g. "a.jpg?x=1".
            strFilename = strImageURL.Substring(strImageURL.LastIndexOf("/") + 1
                , strImageURL.Length - strImageURL.LastIndexOf("/") - 1);
            // 只取链接最后一段的文件名（含反斜杠或盘符时也一样），图片只存入下载目录
            strResultFile = System.IO.Path.Combine(strDownloadedImagePath, System.IO.Path.GetFileName(strFilename.Replace('\\', '/')));

            // 打开网络连接
            HttpWebRequest request;
            HttpWebResponse result;

            // The request is sent before the existence check because the size to compare against
            // comes from the response headers.
            request = (HttpWebRequest)WebRequest.Create(strImageURL);
            // 得到图片大小
            result = (HttpWebResponse)request.GetResponse();
            long imagesize = result.ContentLength;

            // 如果今日图片已经存在下载目录，那么表示图片已经是最新的，无需更新
            if (File.Exists(strResultFile))
            {
                FileInfo file_info = new FileInfo(strResultFile);
                // Example: a stored file of 204800 bytes and a ContentLength of 204800 skips the
                // download; any other length overwrites the file through FileMode.Create. When the
                // server reports no length, ContentLength is -1 and never matches a file length.
                if (file_info.Length == imagesize)
                {
                    m_host.OnProgressChanged("图片已存在，无须更新");
                    // Closed here because this early return skips the Close calls at the end.
                    result.Close();
                    return true;
                }
            }

            // 开始读取图片数据流
            m_host.OnProgressChanged(string.Format("正在下载图片({0}/{1})", (0), imagesize));
            using Stream readstream = result.GetResponseStream();

            // 将图片数据写入本地磁盘，作为壁纸的缓存
            using Stream writestream = new FileStream(strResultFile, FileMode.Create);
            long downloadedsize = 0;

            // Read may return fewer than 1024 bytes, so nGet, not the buffer length, drives both
            // the write and the count. Progress uses integer division, e.g. 1536 bytes shows as
            // 1K.
            byte[] bbuff = new byte[1024];
            int nGet = readstream.Read(bbuff, 0, bbuff.Length);
            while (nGet > 0)
            {
                // 统计下载的字节数
                downloadedsize = nGet + downloadedsize;
                // 写缓存文件
                writestream.Write(bbuff, 0, nGet);
                // 通知宿主程序下载进度变化
                m_host.OnProgressChanged(string.Format("正在下载图片({0}K/{1}K)"
                    , (downloadedsize / 1024), (imagesize / 1024)));
                // 继读取
                nGet = readstream.Read(bbuff, 0, bbuff.Length);
            }
            // The using declarations dispose these streams again at method exit; repeated Close or
            // Dispose on a stream is allowed.
            writestream.Close();
            readstream.Close();
            result.Close();
            return true;
        }

        // 获取图片页面的HTML源
        private string FetchPicPage()
        {   
            string result = "";
            //创建WebClient实例
            WebClient wc = new WebClient();
            // The same page the plugin reports as its image source URL.
            string url = "http://photography.nationalgeographic.com/photography/photo-of-the-day/";
            using (Stream stream = wc.OpenRead(url))
            {
                //创建StreamReader对象
                StreamReader sr = new StreamReader(stream);
                // The whole page is read into memory as one string for HtmlDocument.LoadHtml;
                // StreamReader decodes it as UTF-8 unless a byte order mark says otherwise.
                result = sr.ReadToEnd();
                sr.Close();
                stream.Close();
            }
            return result;
        }
    }
}
