namespace WallPaper.Download
{
    /// <summary>
    /// What a plug-in reports to the program that runs it, one call for each step of a download.
    /// </summary>
    public interface IHost
    {
        void OnBeginDownloading();

        void OnProgressChanged(string strProgress);

        void OnImageInfoChanged(string strTitle, string strPublicationTime, string strDescription);

        // The saved picture file.
        void OnImagePreviewChanged(string strImageFile);

        // The saved picture file, or "" when none was saved.
        void OnEndDownloading(string strResultFile);
    }

    /// <summary>
    /// A download plug-in: describes its picture site and saves the site's daily picture.
    /// </summary>
    public interface IPluginBase
    {
        string GetName();

        string GetVersion();

        string GetAuthorName();

        string GetAuthorHomePage();

        string GetImageSourceURL();

        string GetImageSource();

        string GetDescription();

        bool Init(IHost host);

        void StartDownload(string strDownloadedImagePath);
    }

    /// <summary>
    /// Another name for the plug-in contract.
    /// </summary>
    public interface IPlugin : IPluginBase
    {
    }
}
