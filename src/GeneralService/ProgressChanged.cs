namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    // Raised by a DownloadTask when its progress (percent) changes.
    public delegate void ProgressChanged(DownloadTask task, double progress);
}
