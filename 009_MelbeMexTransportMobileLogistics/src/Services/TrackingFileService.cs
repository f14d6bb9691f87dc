/*
 * Downloads a vehicle's document-library file through a web service whose URL is set on each call
 * from the selected profile. Failures are not thrown: the method returns null and keeps the
 * exception message. ErrorMessage and HasError expose that message until the next call clears it.
 */
using System;

using MelbeMex.Sys;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;

using MelbeMex.Transport.Mobile.Logistics.FileServiceWebReference;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class TrackingFileService
  {
    #region Private fields
    private FileService _fileWebService; //used to download doc files when user clicks on doc library
    private string _errorMessage;
    #endregion

    #region Public properties
    public FileService FileWebService
    {
      get { return _fileWebService; }
      set { _fileWebService = value; }
    }

    public string ErrorMessage
    {
      get { return _errorMessage; }
    }

    public bool HasError
    {
      get { return !string.IsNullOrEmpty(_errorMessage); }
    }
    #endregion Public Properties

    #region Constructors
    public TrackingFileService()
    {
      _fileWebService = new FileService();
    }
    #endregion Constructors

    #region Public methods

    public string DownloadDocumentLibraryFileForVehicle(int libraryId, int fileId, int fleetId, int vehicleId, int driverId, string token, string fileServiceUrl)
    {
      // Clearing first means HasError reflects only the latest download.
      _errorMessage = null;

      try
      {
        // Update file service URL with that for the selected profile
        _fileWebService.Url = fileServiceUrl;

        return _fileWebService.DownloadDocumentLibraryFileForVehicle(libraryId, fileId, fleetId, vehicleId, driverId, token);
      }
      catch (Exception ex)
      {
        _errorMessage = ex.Message;
        return null;
      }
    }
    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      // After Dispose the web service reference is null, so the object must not be used for
      // further downloads.
      _fileWebService.Dispose();
      _fileWebService = null;
    }

    #endregion
  }
}
