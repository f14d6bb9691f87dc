using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelbeMex.Sys.Services;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.GenericProtocol.Logistics.Documents;
using SQLite;
using System.Threading;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Model for handling the document libraries
    /// using the SQLite Table object
    /// </summary>
    public class DocumentsModel : BaseModel, IRunnable
    {
        #region Delegate and Event

        public delegate void DocumentDownloaded(ManifestFile manifestFile);
		public event DocumentDownloaded OnDocumentDownloaded;

        public delegate void LibrariesLoaded();
        public event LibrariesLoaded OnLibrariesLoaded;

        #endregion

        #region Private Variables

        private ILog _log = LogManager.GetLogger(typeof(DocumentsModel));

        private InterfaceCommsService _mccService;
        private IMccDataHandler _dataHandler;
        private TrackingFileService _fileService;
        private DocumentModel _documentModel;
        private List<DocumentLibrary> _documentLibraries;
        private string _rootFolder;
        private string _errorMessage;
        private readonly object _syncLock = new object();
        private bool _downloading;

        /// <summary>
        /// get the id of the current profile
        /// </summary>
        private int currentProfileId {
            get { return (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).CurrentProfileId; }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// get the error message
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// get if an error is set
        /// </summary>
        public bool HasError
        {
            get { return !string.IsNullOrEmpty(_errorMessage); }
        }

        /// <summary>
        /// Gets the document model.
        /// </summary>
        /// <value>The document model.</value>
        public DocumentModel DocumentModel
        {
            get { return _documentModel; }
        }

        /// <summary>
        /// Gets the document libraries.
        /// </summary>
        /// <value>The document libraries.</value>
        public List<DocumentLibrary> DocumentLibraries
        {
            get { return _documentLibraries; }
        }

        #endregion

        #region Constructors and Init

        public DocumentsModel() : base()
        {
            LoadProperties();
            LoadDocsFromDatabase();
        }

        public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
		}

        #endregion

        #region Public Methods

        /// <summary>
        /// Processes the manifest received.
        /// </summary>
        /// <param name="data">Data.</param>
		public void ProcessManifestReceived(object data, int fleetId, int vehicleId)
		{
            // The manifest is processed on a pool thread, so the event handler returns at once; a
            // segment of another type arrives as null and is ignored by the load.
            ThreadPool.QueueUserWorkItem(a =>
            {
                lock (_syncLock)
                    LoadDocsFromReceived(data as DocumentManifestSegment);
            });
		}

        /// <summary>
        /// Processes the request to download.
        /// </summary>
        /// <returns><c>true</c>, if download completed, <c>false</c> otherwise.</returns>
        /// <param name="manifestFile">Manifest file.</param>
        public bool ProcessDownload(ManifestFile manifestFile)
        {
            // The flag is set on the object first so listeners and the database update see the
            // same result.
            manifestFile.Downloaded = DownloadAndSaveFile(manifestFile);

            if (manifestFile.Downloaded)
            {
                // Listeners are told before the database row is marked, so a failed update can
                // still leave the file reported as downloaded.
                if (OnDocumentDownloaded != null)
                    OnDocumentDownloaded(manifestFile);
                return UpdateDatabaseWithDownloaded(manifestFile);
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Gets the total documents count.
        /// </summary>
        /// <returns>The documents count.</returns>
        public int CountDocuments()
        {
            // Any failure, including libraries not loaded yet, counts as zero documents rather
            // than throwing.
            try
            {
                //count all the documents in each library
                int count = 0;

                //if there are libraries
                _documentLibraries.ForEach(docLib => {
                    //Process each library in turn
                    if (docLib.Documents != null)
                    {
                        count += docLib.Documents.Count;
                    }
                });

                return count;
            } catch
            {
                return 0;
            }
        }

        public override void Dispose()
        {
            base.Dispose();

			// The file service is created in LoadServices or lazily on download, so it may be null
			// here.
			if (_fileService != null)
				_fileService.Dispose();
            _log = null;
            //properties
            _mccService = null;
            _fileService = null;
            _documentModel = null;
            _documentLibraries = null;
            _documentModel = null;
        }
        #endregion

        #region IRunnable

        /// <summary>
        /// Perform some setup data. Used for class initialisation
        /// and then reset by the program
        /// </summary>
        public void Run()
        {
            // Services must be loaded before the docs, since downloads need the comms service and
            // the manifest event handler.
            LoadServices();
            LoadProperties();
            LoadDocsFromDatabase();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads my access to the supporting services
        /// </summary>
        private void LoadServices()
        {
            _mccService = ServicesList.Instance["Mcc"] as InterfaceCommsService;

            _fileService = new TrackingFileService();

			if (_mccService != null)
			{
				_dataHandler = _mccService.DataHandler;
				// Only wired when the comms service is registered; without it no manifest is ever
				// received.
				_dataHandler.OnDocumentManifest += ProcessManifestReceived;
			}
        }

        /// <summary>
        /// Loads the file paths.
        /// </summary>
        private void LoadProperties()
        {
            //get the library path for files
            string rootFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Documents");

            // The root folder must exist before library folders are created beneath it.
            if (!Directory.Exists(rootFolder))
                Directory.CreateDirectory(rootFolder);

            _rootFolder = rootFolder;
        }

        /// <summary>
        /// Loads the documents from database.
        /// </summary>
        /// <returns><c>true</c>, if docs from database was loaded, <c>false</c> otherwise.</returns>
        private bool LoadDocsFromDatabase()
        {
            ClearError();

            try
            {
                //we should only have 1 Model returned. 
                _documentModel = new DocumentModel();
                _documentLibraries = new List<DocumentLibrary>();
                // Each query is waited on synchronously, so this must not run on a thread the
                // connection's continuations depend on.
                var task = Database.GetConnection(System.Threading.CancellationToken.None).Table<DocumentModel>().Where(c => c.ProfileId == currentProfileId).ToListAsync();
                task.Wait();
                // With no stored model the empty one is kept, so Token and ServiceUrl are null
                // until a manifest arrives.
                if (task.Result.Count>0)
                {
                    _documentModel = task.Result[0];
                }

                //get all the libraries
                var task1 = Database.GetConnection(System.Threading.CancellationToken.None).Table<DocumentLibrary>().Where(c => c.ProfileId == currentProfileId).ToListAsync();
                task1.Wait();

                //for each library
                foreach(DocumentLibrary lib in task1.Result)
                {
                    //Get the documents it has
                    var task2 = Database.GetConnection(System.Threading.CancellationToken.None).Table<ManifestFile>().Where(c => c.LibraryId == lib.LibraryId).ToListAsync();
                    task2.Wait();
                    // Documents are attached per library so GetProfilesManifestFiles and
                    // CountDocuments can walk them without further queries.
                    lib.Documents = task2.Result;
                    _documentLibraries.Add(lib);
                }
                    
                return true;
            }
            catch (Exception ex)
            {
                SetError("Loading files from database failed.", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Loads from received.
        /// </summary>
        /// <param name="docManSeg">Document manifest segment.</param>
        private void LoadDocsFromReceived(DocumentManifestSegment docManSeg)
        {
            ClearError();

            try
            {
                //if there are no valid datasets exit
                if (docManSeg == null || docManSeg.Manifests == null || docManSeg.Manifests.Count < 1)
                    return;

                //create the document model
                var documentModel = new DocumentModel()
                {
                    Token = docManSeg.Token,
                    ServiceUrl = docManSeg.ServiceUrl,
                    ProfileId = currentProfileId
                };

                //create lists for new libraries and files
                var documentLibraries = new List<DocumentLibrary>();
                var manifestFiles = new List<ManifestFile>();

                //if there are libraries
                docManSeg.Manifests.ForEach(docMan => {
                    //Process each library in turn
                    var newDocLib = new DocumentLibrary
                    {
                        LibraryId = docMan.LibraryId,
                        LibraryName = docMan.LibraryName,
                        LibraryPath = Path.Combine(_rootFolder, docMan.LibraryId.ToString()),
                        ProfileId = currentProfileId
                        
                    };
                    documentLibraries.Add(newDocLib);

                    //for each file in each library
                    docMan.Files.ForEach(docManFile => {
                        //created a manifest file to hold the preperties of a file
                        var filePath = Path.Combine(newDocLib.LibraryPath, docManFile.FileName);
                        // A file name that resolves outside the library folder, for example with
                        // "..", is dropped from the manifest entirely.
                        if (!IsWithinFolder(filePath, newDocLib.LibraryPath))
                        {
                            _log.WarnFormat("Skipping manifest file {0}: file name resolves outside its library folder", docManFile.FileId);
                            return;
                        }
                        var manFile = new ManifestFile
                        {
                            LibraryId = newDocLib.LibraryId,
                            FileId = docManFile.FileId,
                            DisplayName = docManFile.DisplayName,
                            FileExtension = docManFile.FileExtension,
                            FilePath = filePath,
                            Downloaded = File.Exists(filePath)
                        };
                        manifestFiles.Add(manFile);
                    });
                });

                //Process the new libaries
                DeleteLocalObsoleteLibraries(documentLibraries);
                DeleteLocalObsoleteDocuments(manifestFiles);
                // Folders are created after deletion so a library kept in the new manifest is
                // recreated if it was removed.
                CreateLocalNewLibraries(documentLibraries);

                UpdateDatabase(documentModel, documentLibraries, manifestFiles);
                // Reloading replaces the in-memory lists with the rows just written, which the
                // download loop then reads.
                LoadDocsFromDatabase();

                //the libraries have been loaded
                if (OnLibrariesLoaded != null)
                    OnLibrariesLoaded();


                // Downloads run in the background; the loop ends only when the database holds no
                // undownloaded file.
                if (!_downloading)
                {
                    _downloading = true;
                    Task.Factory.StartNew(() => KeepDownloadingAllDocuments());
                }
                
            }
            catch (Exception ex)
            {
                SetError("LoadFromReceived failed.", ex);
            }
        }
        
        /// <summary>
        /// Downloads the document library file and saves it down
        /// </summary>
        /// <returns><c>true</c>, if document library file was downloaded and saved, <c>false</c> otherwise.</returns>
        /// <param name="manifestFile">Manifest file.</param>
        private bool DownloadAndSaveFile(ManifestFile manifestFile)
        {
            ClearError();

            try
            {
                //if there is no file service
                if (_fileService == null)
                    _fileService = new TrackingFileService();

                var driverId = LoadDriverId();
                // With no logged-in driver nothing is fetched and the result depends only on
                // whether the file already exists.
                if (driverId > 0)
                {
                    //download the document
                    var fileToBase64File = _fileService.DownloadDocumentLibraryFileForVehicle(manifestFile.LibraryId, manifestFile.FileId, _mccService.FleetId, _mccService.VehicleId, driverId, _documentModel.Token, _documentModel.ServiceUrl);
                    //Check for errors
                    if (_fileService.HasError || string.IsNullOrEmpty(fileToBase64File))
                    {
                        //notify of reject
                        throw new Exception(_fileService.ErrorMessage);
                    }
                    else
                    {
                        // The path is checked again at write time because FilePath comes from
                        // stored rows, not only from the manifest just checked.
                        if (!IsWithinFolder(manifestFile.FilePath, _rootFolder))
                            throw new Exception("File path is outside the documents folder.");

                        // FileMode.Create overwrites any partial or older copy of the file.
                        using (FileStream sourceStream = new FileStream(manifestFile.FilePath, FileMode.Create))
                        {
                            var binaryFile = Convert.FromBase64String(fileToBase64File);
                            sourceStream.Write(binaryFile, 0, binaryFile.Length);
                        }
                    }
                }


                //return if the file exists
                return File.Exists(manifestFile.FilePath);
            }
            catch (Exception ex)
            {
                SetError("Failed to open document. ", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Updates the database.
        /// </summary>
        /// <returns><c>true</c>, if database was updated, <c>false</c> otherwise.</returns>
        /// <param name="documentModel">Document model.</param>
        /// <param name="documentLibraries">Document libraries.</param>
        /// <param name="manifestFiles">Manifest files.</param>
        private bool UpdateDatabase(DocumentModel documentModel, List<DocumentLibrary> documentLibraries, List<ManifestFile> manifestFiles)
        {
            ClearError();

            try
            {
                //clear the database
                var task = Database.GetConnection(System.Threading.CancellationToken.None).ExecuteAsync("DELETE FROM DocumentModel WHERE ProfileId = ?", currentProfileId);
                var task1 = Database.GetConnection(System.Threading.CancellationToken.None).ExecuteAsync("DELETE FROM DocumentLibrary WHERE ProfileId = ?", currentProfileId);
                // Every manifest file row is removed, not just this profile's, since the table has
                // no profile column to filter on.
                var task2 = Database.GetConnection(System.Threading.CancellationToken.None).ExecuteAsync("DELETE FROM ManifestFile");
                task.Wait();
                task1.Wait();
                task2.Wait();
                // Wait throws on a faulted task, so these checks only guard completion and errors
                // reach the catch.
                if (!task.IsCompleted || !task1.IsCompleted || !task2.IsCompleted)
                    return false;

                //insert the models into the database
                var task3 = Database.GetConnection(System.Threading.CancellationToken.None).InsertAsync(documentModel);
                task1 = Database.GetConnection(System.Threading.CancellationToken.None).InsertAllAsync(documentLibraries);
                task2 = Database.GetConnection(System.Threading.CancellationToken.None).InsertAllAsync(manifestFiles);
                task3.Wait();
                task1.Wait();
                task2.Wait();
                return task3.IsCompleted && task1.IsCompleted && task2.IsCompleted;
            }
            catch (Exception ex)
            {
                SetError("Update database failed", ex);
                return false;
            }
        }
        
        private bool UpdateDatabaseWithDownloaded(ManifestFile manifestFile)
        {
            ClearError();

            try
            {
                // Matched by FileId alone, so the same id in two libraries is marked downloaded in
                // both.
                var task = Database.GetConnection(System.Threading.CancellationToken.None).ExecuteAsync("UPDATE ManifestFile SET Downloaded = 1 WHERE FileId = ?", manifestFile.FileId);
                task.Wait();
                return task.IsCompleted;
            }
            catch (Exception ex)
            {
                SetError("Update database on downloaded file failed", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Deletes the local obsolete libraries.
        /// </summary>
        /// <returns><c>true</c>, if local obsolete libraries was deleted, <c>false</c> otherwise.</returns>
        /// <param name="doclibsReceived">Doclibs received.</param>
        private bool DeleteLocalObsoleteLibraries(List<DocumentLibrary> doclibsReceived)
        {
            ClearError();

            try
            {
                _documentLibraries.ForEach(docLib => {
                    //if the current libraries does not exist in the received
                    if (!doclibsReceived.Any(dl => dl.LibraryId == docLib.LibraryId))
                    {
                        //delete the obsolete library
                        Directory.Delete(docLib.LibraryPath);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                SetError("DeleteLocalObsoleteLibraries failed", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Creates the local new libraries.
        /// </summary>
        /// <returns><c>true</c>, if local new libraries were created, <c>false</c> otherwise.</returns>
        /// <param name="docLibsReceived">Document lib received.</param>
        private bool CreateLocalNewLibraries(List<DocumentLibrary> docLibsReceived)
        {
            ClearError();

            try
            {
                docLibsReceived.ForEach(library => {
                    //check if the library exists
                    if (!Directory.Exists(library.LibraryPath))
                        Directory.CreateDirectory(library.LibraryPath);
                });
                return true;
            }
            catch (Exception ex)
            {
                SetError("CreateLocalNewLibraries failed", ex);
                return false;
            }

        }

        /// <summary>
        /// Deletes the local obsolete documents.
        /// </summary>
        /// <returns><c>true</c>, if local obsolete documents was deleted, <c>false</c> otherwise.</returns>
        /// <param name="manFilesReceived">Man files received.</param>
        private bool DeleteLocalObsoleteDocuments(List<ManifestFile> manFilesReceived)
        {
            ClearError();

            try
            {
                //get the manifest files for this profile
                GetProfilesManifestFiles().ForEach(manFile =>
                {
                    //if the file is not in the new manifest
                    if (!manFilesReceived.Any(mf => mf.FileId == manFile.FileId) && IsWithinFolder(manFile.FilePath, _rootFolder))
                    {
                        //delete  the file
                        File.Delete(manFile.FilePath);
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                SetError("DeleteLocalObsoleteDocuments failed", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Keeps downloading all documents. 
        /// This will break and exit once all documents are downloaded
        /// Call this in a Task
        /// </summary>
        private void KeepDownloadingAllDocuments()
        {
            //While there are files that have not been downloaded
            while (true)
            {
                lock (_syncLock)
                {
                    if (!AnyUndownloadedFileInDatabase())
                    {
                        _downloading = false;
                        return;
                    }
                }
                try
                {
                    //wait so as not to pound the service if something went wrong
                    Thread.Sleep(2000);

                    lock (_syncLock)
                    {
                        // Reads the in-memory list, which can disagree with the database check above;
                        // First throws when none is found, landing in the 5 second back-off.
                        var undownloadedManifestFile = GetProfilesManifestFiles().First(d => d.Downloaded == false);
                        ProcessDownload(undownloadedManifestFile);
                    }
                } catch
                {
                    //wait so as not to pound the service if something went wrong
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Gets the profiles manifest files.
        /// </summary>
        /// <returns>The profiles manifest files.</returns>
     private List<ManifestFile> GetProfilesManifestFiles()
        {
            var allManifests = new List<ManifestFile>();
            if(_documentLibraries != null)
            {
                //if there are libraries
                _documentLibraries.ForEach(docLib =>
                {
                    //Process each library in turn
                    if (docLib.Documents != null)
                    {
                        //add the manifests from the library to the complete list
                        allManifests.AddRange(docLib.Documents);
                    }
                });
            }
            return allManifests;
        }
        
        /// <summary>
        /// Determines if there is any undownloaded file in database.
        /// </summary>
        /// <returns><c>true</c> if there is any undownloaded file in database; otherwise, <c>false</c>.</returns>
        private bool AnyUndownloadedFileInDatabase()
        {
            try
            {
                //if any of the item have not yet been downloaded
                var task = Database.GetConnection(CancellationToken.None).Table<ManifestFile>().Where(mf => mf.Downloaded == false).ToListAsync();
                task.Wait();
                return task.Result.Count > 0;
            } catch
            {
                return false;
            }

        }

		int LoadDriverId()
		{
			try
			{
				// The comms service is looked up again because the download may run before
				// LoadServices has set it.
				_mccService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			
                return _mccService.DataHandler.LoginData.DriverId;
			} catch
			{
                return 0;
			}
		}

        /// <summary>
        /// Determines whether the path resolves to a location inside the folder.
        /// </summary>
        private static bool IsWithinFolder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
                return false;

            // The trailing separator stops a sibling such as "Documents2" from matching the
            // "Documents" folder.
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Ordinal comparison, so paths differing only in case are treated as outside.
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Clears the error.
        /// </summary>
        private void ClearError()
        {
            _errorMessage = null;
        }
        
        /// <summary>
        /// Sets the error.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="ex">Ex.</param>
        private void SetError(string message, Exception ex = null)
        {
            _errorMessage = message;

            // The exception message is appended so callers see both the step that failed and the
            // cause.
            if (ex != null)
                _errorMessage += " " + ex.Message;
        }

        #endregion


    }
}
