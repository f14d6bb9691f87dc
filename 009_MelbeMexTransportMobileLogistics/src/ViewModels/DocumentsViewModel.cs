/*
 * Connects the documents screen to the DocumentsModel owned by the running logistics service. It
 * follows LogisticsViewModel state changes to attach or detach that model and passes the model's
 * download and library-loaded events on to its own subscribers. Download notices are passed on
 * only for the library currently selected. Counts and downloads are passed through to the attached
 * model.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class DocumentsViewModel : ViewModelBase
    {
        public delegate void DocumentDownloaded(ManifestFile manifestFile);

        public event DocumentDownloaded OnDocumentDownloaded;

        public delegate void LibrariesLoaded();

        public event LibrariesLoaded OnLibrariesLoaded;

        private readonly LogisticsViewModel _logisticsViewModel;

        private DocumentsModel _documentsModel;
        private DocumentLibrary _selectedDocumentLibrary;

        public DocumentLibrary SelectedDocumentLibrary
        {
            get
            {
                return _selectedDocumentLibrary;
            }
            set
            {
                _selectedDocumentLibrary = value;
            }
        }

        public List<DocumentLibrary> DocumentLibraries
        {
            get { return _documentsModel.DocumentLibraries; }
        }

        /// <summary>
        /// The exception is caught so that having no attached model, or no libraries yet, reads as
        /// 0.
        /// </summary>
        public int CountLibraries
        {
            get
            {
                try
                {
                    return _documentsModel.DocumentLibraries.Count;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public int CountDocuments
        {
            get
            {
                if (_selectedDocumentLibrary == null)
                {
                    return 0;
                }

                return _selectedDocumentLibrary.Documents.Count;
            }
        }

        /// <summary>
        /// Checked against the current profile on every read, so it reflects profile changes
        /// without any event.
        /// </summary>
        public bool DocumentsEnabled
        {
            get
            {
                var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                return profileService.IsAppEnabled(AppNames.EDocs);
            }
        }

        /// <summary>
        /// When logistics is already running, the model attaches at once; otherwise it attaches
        /// through the state-change handler later.
        /// </summary>
        public DocumentsViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseDocumentsModel(_logisticsViewModel.Logistics.DocumentsModel);
            }
        }

        /// <summary>
        /// Unsubscribes from the old model before swapping, so a replaced model's events no longer
        /// reach this view model. The selection is cleared because it belongs to the old model's
        /// libraries. A null model detaches everything.
        /// </summary>
        private void InitialiseDocumentsModel(DocumentsModel model)
        {
            if (_documentsModel != null)
            {
                _documentsModel.OnDocumentDownloaded -= DocumentDownloadedEvent;
                _documentsModel.OnLibrariesLoaded -= LibrariesLoadedEvent;
            }

            _selectedDocumentLibrary = null;
            _documentsModel = model;

            if (_documentsModel != null)
            {
                _documentsModel.OnDocumentDownloaded += DocumentDownloadedEvent;
                _documentsModel.OnLibrariesLoaded += LibrariesLoadedEvent;
            }
        }

        void DocumentDownloadedEvent(ManifestFile manifestFile)
        {
            if (OnDocumentDownloaded != null)
            {
                // Downloads for libraries other than the selected one are dropped here, as are all
                // downloads while nothing is selected.
                if (_selectedDocumentLibrary != null && _selectedDocumentLibrary.LibraryId == manifestFile.LibraryId)
                {
                    OnDocumentDownloaded(manifestFile);
                }
            }
        }

        void LibrariesLoadedEvent()
        {
            if (OnLibrariesLoaded != null)
            {
                OnLibrariesLoaded();
            }
        }

        /// <summary>
        /// Only Running and NotStarted change the attached model; any other state keeps the current
        /// one.
        /// </summary>
        void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseDocumentsModel(_logisticsViewModel.Logistics.DocumentsModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotStarted)
                {
                    InitialiseDocumentsModel(null);
                }
            }
        }

        /// <summary>
        /// Requires an attached model, which exists only after logistics has reached Running.
        /// </summary>
        public bool ProcessDownload(ManifestFile manifestFile)
        {
            return _documentsModel.ProcessDownload(manifestFile);
        }

        public int CountAllDocuments()
        {
            return _documentsModel.CountDocuments();
        }
    }
}
