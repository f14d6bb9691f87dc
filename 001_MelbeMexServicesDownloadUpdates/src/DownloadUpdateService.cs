using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;

namespace MelbeMex.Services.DownloadUpdates
{
  /// <summary>
  /// Holds providers by name and disposes them together.
  /// </summary>
  public class DownloadUpdateService : IDownloadUpdateService
  {
    private string _name = "DownloadUpdates";
    private ProviderCollection _providers = new ProviderCollection();

    public string Name
    {
      get { return _name; }
    }

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    /// <summary>
    /// Only renames the service; the config section is not read.
    /// </summary>
    public void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
    }

    public void Dispose()
    {
      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
            provider.Dispose();
        }
      }

      // After this the provider collection is gone and the service cannot be reused.
      _providers = null;
    }

    /// <summary>
    /// Reports this assembly's version, not any update's version.
    /// </summary>
    public string VersionNumber { get { return String.Format("{0}.{1}", MajorNumber, MinorNumber); } }
    public int MajorNumber { get { return GetType().Assembly.GetName().Version.Major; } }
    public int MinorNumber { get { return GetType().Assembly.GetName().Version.Minor; } }
    public DateTime Date { get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; } }

    #region IEnumerable Members
    public IEnumerator GetEnumerator()
    {
      return _providers.GetEnumerator();
    }

    #endregion

    #region IDownloadUpdateService Members

    public IDownloadUpdateProvider this[string name]
    {
      get
      {
        // Returns null both for an unknown name and for a provider that is not an
        // IDownloadUpdateProvider.
        if (_providers.ContainsProvider(name))
          return _providers[name] as IDownloadUpdateProvider;
        return null;
      }
    }

    #endregion
  }

}
