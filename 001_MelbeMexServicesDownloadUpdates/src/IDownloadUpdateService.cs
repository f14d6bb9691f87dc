using MelbeMex.Sys.Services;


namespace MelbeMex.Services.DownloadUpdates
{
  public interface IDownloadUpdateService : IService
  {
    /// <summary>
    /// Null when no download-update provider has that name.
    /// </summary>
    IDownloadUpdateProvider this[string name] { get; }
  }
}
