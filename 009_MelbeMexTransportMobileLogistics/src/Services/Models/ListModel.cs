/*
 * Keeps the device's copy of server-sent lists, keyed by ListId (a list number plus a version,
 * where version -1 means whichever version is newest). Each list it receives or adds is written to
 * the local database, and lists that are missing or possibly stale are requested through the Mcc
 * comms data handler. A lookup miss in GetList records a pending RequestList, sends a request and
 * arms a 60-second retry timer; Timer_ResponseTimedOut keeps re-arming that timer until
 * CheckListRequests clears it when a matching list or acknowledgement arrives. Each received list
 * is stored and its waiting callbacks run. The lists it references are requested through
 * CheckList, older versions are pruned unless a CheckListBeingUsed handler keeps them, and POI
 * waypoints are rebuilt or update events raised according to list type. Run must follow
 * Initialise: it loads the stored lists for the current profile, then hooks the data handler,
 * timer and login events that drive everything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Poi;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// Implements IRunnable so that Run performs the startup wiring after Initialise has created
    /// the dictionaries; calls made before Initialise would find _lists and the locks null.
    /// </summary>
    public class ListModel : BaseModel, IListModel, IRunnable
    {
        #region Fields

        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ListModel));
        /// <summary>
        /// Cookie format for a single list's retry timer; Timer_ResponseTimedOut recognises these
        /// cookies by the leading REQUEST_LIST: text, so the prefix must stay in step with that
        /// check. For list 12 at version 3 the cookie is REQUEST_LIST:id12v3, and for a
        /// latest-version request (12, -1) it is REQUEST_LIST:id12v-1.
        /// </summary>
        private static readonly string REQUEST_LISTS = "REQUEST_LIST:id{0}v{1}";
        /// <summary>
        /// Cookie of the one-off timer armed 10 seconds after login; when it expires,
        /// ReDownloadAllLists sends every pending request.
        /// </summary>
        private static readonly string REQUEST_ALL_LISTS = "REQUEST_ALL_LISTS";

        /// <summary>
        /// Every list held in memory, keyed by the exact ListId the list carries. RemoveUnusedLists
        /// normally leaves one version per list number, apart from older versions that a
        /// CheckListBeingUsed handler keeps.
        /// </summary>
        private Dictionary<ListId, IList> _lists;
        /// <summary>
        /// Outstanding requests, keyed by the ListId that was asked for, which may be a version -1
        /// latest id; guarded by _requestedListsSyncObject. An entry lives from the first GetList
        /// miss until CheckListRequests takes it out.
        /// </summary>
        private Dictionary<ListId, RequestList> _requestedLists;
        /// <summary>
        /// Maps a list number to the version that arrived in answer to a latest-version (-1)
        /// request, so GetListNoDownload can answer later -1 lookups without flagging another
        /// download. Guarded by _latestVersionSyncObject.
        /// </summary>
        private Dictionary<int, int> _latestVersionOfList;
        /// <summary>
        /// Database row key of each stored list, so ConvertToListObject can build a row that
        /// updates or deletes the existing record. It is filled in after an asynchronous insert
        /// completes, hence the locking on the dictionary itself.
        /// </summary>
        private Dictionary<ListId, int> _listDbPrimaryKeys;
        /// <summary>
        /// Selected POI lists. Entries are exact ids or placeholders with version -1 (from saved
        /// defaults or lists not yet downloaded); ListReceived swaps a placeholder for the exact id
        /// when that list arrives.
        /// </summary>
        private readonly List<ListId> _poiLists = new List<ListId>();
        /// <summary>
        /// Selected POI category lists; ListReceived removes lower versions of a number when it
        /// adds a new one.
        /// </summary>
        private readonly List<ListId> _categoryLists = new List<ListId>();

        /// <summary>
        /// Lock for _requestedLists and the RequestSent flags of its entries.
        /// </summary>
        private object _requestedListsSyncObject;
        private object _latestVersionSyncObject;
        /// <summary>
        /// Serialises POI waypoint rebuilds so that two rebuilds cannot interleave their remove-all
        /// and add steps.
        /// </summary>
        private readonly object _savingCheckWaypoints = new object();

        private LoginService _loginService;
        private InterfaceCommsService _service;
        /// <summary>
        /// Receiver of PoiWayPoint objects; null until Run fetches it, and the rebuild code checks
        /// for null before each use.
        /// </summary>
        private ICheckWaypointModel _checkWaypointModel;
        /// <summary>
        /// Selected trackable asset lists, holding exact ids or version -1 placeholders as
        /// _poiLists does.
        /// </summary>
        private readonly List<ListId> _trackableAssetLists = new List<ListId>();
        /// <summary>
        /// Defect template lists, kept by UpdateLatestListVersion to one entry per list number, the
        /// highest version seen.
        /// </summary>
        private readonly List<ListId> _defectTemplateLists = new List<ListId>();

        #endregion

        #region Events

        public delegate void UpdateCategoryPoiAddresses();
        /// <summary>
        /// Raised at the end of every POI waypoint rebuild, after BulkChangeInProgress is cleared.
        /// </summary>
        public event UpdateCategoryPoiAddresses SetPoiCategoryAddresses;

        #endregion

        #region Overrides

        /// <summary>
        /// Creates the collections and lock objects; it must run before any other member, since
        /// these are null until then.
        /// </summary>
        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            _lists = new Dictionary<ListId, IList>();
            _requestedLists = new Dictionary<ListId, RequestList>();
            _latestVersionOfList = new Dictionary<int, int>();
            _requestedListsSyncObject = new object();
            _latestVersionSyncObject = new object();
            _listDbPrimaryKeys = new Dictionary<ListId, int>();
        }

        #endregion

        #region Interface List functions

        /// <summary>
        /// Normal lookup: the download request is sent only while an MCC user is logged in or
        /// logging in; otherwise it is only queued, for ReDownloadAllLists to send after login.
        /// </summary>
        public IList GetList(ListId listId, ListDownloaded method)
        {
            return GetList(listId, method, false);
        }

        /// <summary>
        /// Same lookup as GetList but passes ignoreLoginState. The request is sent even without a
        /// logged-in user, and is sent again when one for the same id is already pending. The flag
        /// also flows into CheckList for the lists this one references.
        /// </summary>
        public IList GetPreTripList(ListId listId, ListDownloaded method)
        {
            return GetList(listId, method, true);
        }

        public IList GetListNoDownload(ListId listId)
        {
            bool forgetIt;
            return GetListNoDownload(listId, out forgetIt);
        }

        /// <summary>
        /// Resolves a ListId against the cache without sending anything. downloadRequired is set
        /// only for version -1 lookups that fall through to the cache scan, where the newest cached
        /// copy may be out of date. An exact-version miss returns null with downloadRequired false,
        /// and GetList then requests the list because of the null.
        /// </summary>
        private IList GetListNoDownload(ListId listId, out bool downloadRequired)
        {
            downloadRequired = false;
            if (_lists.ContainsKey(listId))
            {
                return _lists[listId];
            }
            // Version -1 means latest. The version recorded when an earlier -1 request was
            // answered is tried first, and such a hit needs no download.
            if (listId.Version == -1)
            {
                lock (_latestVersionSyncObject)
                {
                    if (_latestVersionOfList.ContainsKey(listId.Id))
                    {
                        ListId latestListId = new ListId(listId.Id, _latestVersionOfList[listId.Id]);
                        if (_lists.ContainsKey(latestListId))
                        {
                            return _lists[latestListId];
                        }
                    }
                }
                // With no recorded answer, the cache is scanned for the highest version. With
                // (5,2) and (5,3) cached, a lookup of (5,-1) returns (5,3) and still flags a
                // download, because nothing shows that it is the newest on the server.
                int latestVersion = -1;
                foreach (ListId id in _lists.Keys)
                {
                    if (id.Id == listId.Id)
                    {
                        latestVersion = Math.Max(latestVersion, id.Version);
                    }
                }
                downloadRequired = true;
                // latestVersion stays -1 when no version of this list number is cached, so null is
                // returned while downloadRequired is still true.
                if (latestVersion >= 0)
                {
                    return _lists[new ListId(listId.Id, latestVersion)];
                }
            }
            return null;
        }

        /// <summary>
        /// Adds only lists whose exact id is not yet held, saving each to the database, then prunes
        /// older versions. A list whose id is already held is skipped rather than replacing the
        /// stored copy.
        /// </summary>
        public void AddLists(List<IList> lists)
        {
            foreach (IList newList in lists)
            {
                if (!_lists.ContainsKey(newList.Id))
                {
                    AddList(newList);
                }
            }
            RemoveUnusedLists();
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by RemoveUnusedLists for each older version about to be dropped; a handler sets
        /// the ref flag to true to keep it. Run adds ListModel_CheckListBeingUsed as one handler.
        /// </summary>
        public event IsListBeingUsed CheckListBeingUsed;

        #endregion

        #region Interface Only Methods

        /// <summary>
        /// Resolves each selected category id through the cache, so a -1 placeholder yields the
        /// newest cached version. Ids with nothing cached are skipped, and two entries that resolve
        /// to the same list object appear once.
        /// </summary>
        public List<IList> GetPoiCategories()
        {
            List<IList> categoryLists = new List<IList>();
            foreach (ListId catListId in _categoryLists)
            {
                IList categoryList = GetListNoDownload(catListId);
                if (categoryList != null)
                {
                    if (!categoryLists.Contains(categoryList))
                        categoryLists.Add(categoryList);
                }
            }
            return categoryLists;
        }

        /// <summary>
        /// Resolves the POI selection as GetPoiCategories does, and also drops any resolved list
        /// whose type is not Poi.
        /// </summary>
        public List<IList> GetPoiLists()
        {
            List<IList> poiLists = new List<IList>();
            foreach (ListId poiListId in _poiLists)
            {
                IList poiList = GetListNoDownload(poiListId);
                if (poiList != null)
                {
                    if (poiList.ListType == ListTypes.Poi)
                    {
                        if (!poiLists.Contains(poiList))
                            poiLists.Add(poiList);
                    }
                }
            }
            return poiLists;
        }

        /// <summary>
        /// Resolves the trackable asset selection the same way, skipping uncached ids and
        /// duplicates.
        /// </summary>
        public List<IList> GetTrackableAssetLists()
        {
            List<IList> trackableAssetLists = new List<IList>();
            foreach (ListId trackableAssetListId in _trackableAssetLists)
            {
                IList trackableAssetList = GetListNoDownload(trackableAssetListId);
                if (trackableAssetList != null)
                {
                    if (!trackableAssetLists.Contains(trackableAssetList))
                        trackableAssetLists.Add(trackableAssetList);
                }
            }
            return trackableAssetLists;
        }

        /// <summary>
        /// Resolves the defect template ids, which hold one highest version per list number, to the
        /// cached lists.
        /// </summary>
        public List<IList> GetDefectTemplateLists()
        {
            List<IList> defectTemplatelists = new List<IList>();
            foreach (var defectTemplateListId in _defectTemplateLists)
            {
                var defectTemplateList = GetListNoDownload(defectTemplateListId);
                if (defectTemplateList != null)
                {
                    if (!defectTemplatelists.Contains(defectTemplateList))
                        defectTemplatelists.Add(defectTemplateList);
                }
            }

            return defectTemplatelists;
        }

        /// <summary>
        /// Flattens the items of every resolvable defect template list into one list, in selection
        /// order; the result is empty when none is cached.
        /// </summary>
        public List<IListItem> GetAllDefectTemplateListItems()
        {
            var allDefectItems = GetDefectTemplateLists()
                .SelectMany(n => n.ListItems)
                .ToList();
            return allDefectItems;
        }

        /// <summary>
        /// Gets the trackable asset lists, but grouped by the asset type contained in the list
        /// </summary>
        /// <returns></returns>
        public Dictionary<TrackableAssetListTypes, List<IList>> GetTrackableAssetListsByType()
        {
            var trackableAssetLists = new Dictionary<TrackableAssetListTypes, List<IList>>();
            foreach (ListId trackableAssetListId in _trackableAssetLists)
            {
                // The as cast skips ids with nothing cached and any resolved list that is not a
                // TrackableAssetList, rather than failing.
                TrackableAssetList trackableAssetList = GetListNoDownload(trackableAssetListId) as TrackableAssetList;
                if (trackableAssetList != null)
                {
                    if (!trackableAssetLists.ContainsKey(trackableAssetList.TrackableAssetType))
                        trackableAssetLists.Add(trackableAssetList.TrackableAssetType, new List<IList>());

                    if (!trackableAssetLists[trackableAssetList.TrackableAssetType].Contains(trackableAssetList))
                        trackableAssetLists[trackableAssetList.TrackableAssetType].Add(trackableAssetList);
                }
            }
            return trackableAssetLists;
        }

        public event Action TrackableAssetsUpdated;
        public event Action DefectTemplateUpdated;
        public event Action IncidentTemplateUpdated;

        /// <summary>
        /// Runs CheckList with ignoreLoginState set over every held list of the given type, so the
        /// lists they reference are requested even without a logged-in user. The ToArray copy keeps
        /// the loop off the live dictionary values.
        /// </summary>
        public void ReCheckListsOfType(ListTypes listType)
        {
            foreach (var listToCheck in _lists.Values.Where(l => l.ListType == listType).ToArray())
            {
                CheckList(listToCheck, true);
            }
        }

        #endregion


        #region Private List functions

        /// <summary>
        /// Handles expiry of the timers this model arms. For a single-list cookie, the request is
        /// sent again only while comms are on GPRS and no split packet is downloading. The timer is
        /// re-armed for 60 seconds either way, so retries go on until CheckListRequests clears the
        /// cookie on a reply or acknowledgement.
        /// </summary>
        void Timer_ResponseTimedOut(object cookie, object data)
        {
            if (cookie.ToString().StartsWith("REQUEST_LIST:"))
            {
                ListId id = data as ListId;
                // data is the ListId that GetList or ReDownloadAllLists passed to Timer.SetTimer
                // with this cookie.
                if (data != null
                    && _service.CurrentCommsState == CommsState.Gprs
                    && !_service.IsDownloadingSplitPacket)
                {
                    _log.DebugFormat("Timer timed out - send request to Mcc for list id {0} ver {1}", id.Id, id.Version);
                    RequestRefreshLists(id);
                }
                Timer.SetTimer(cookie, data, 60000);
            }
            else if (cookie.Equals(REQUEST_ALL_LISTS))
            {
                // The login timer has expired: pending requests are sent or re-armed.
                ReDownloadAllLists();
            }
        }

        /// <summary>
        /// Pre-trip lists arrive through this path so that the lists they reference are requested
        /// regardless of login state.
        /// </summary>
        void PreTripReceived(object data)
        {
            ListReceived(data, true);
        }

        void ListReceived(object data)
        {
            ListReceived(data, false);
        }

        /// <summary>
        /// Overload for handlers typed on IList; the cast to object selects the general overload
        /// instead of recursing.
        /// </summary>
        void ListReceived(IList data)
        {
            ListReceived((object)data, false);
        }

        /// <summary>
        /// Central handler for every incoming list. Only objects of the concrete List class or a
        /// subclass are handled; anything else is ignored.
        /// </summary>
        void ListReceived(object data, bool ignoreLoginState)
        {
            List list = data as List;
            if (list != null)
            {
                _log.DebugFormat("Received list id {0} ver {1} form MCC", list.Id.Id, list.Id.Version);
                // A version already held is overwritten in place and its row updated; a new
                // version is added and inserted.
                if (_lists.ContainsKey(list.Id))
                    EditList(list);
                else
                    AddList(list);

                // The pending request for this exact id, or for its -1 form, is taken before
                // CheckList runs, and its callbacks run after CheckList has requested the
                // referenced lists.
                RequestList r = CheckListRequests(list.Id);

                CheckList(list, ignoreLoginState);
                if (r != null)
                {
                    foreach (ListDownloaded method in r.Methods)
                    {
                        method(list);
                    }
                }

                // Updates the selection collection that matches the list's type.
                switch (list.ListType)
                {
                    case ListTypes.PoiCategory:
                        if (!_categoryLists.Contains(list.Id))
                        {
                            _log.DebugFormat("Poi Category List Received: {0}, {1}", list.Id.Id, list.Id.Version);
                            _categoryLists.Add(list.Id);
                            // The new category id is added, then lower versions of the same
                            // category number are removed from the selection.
                            _categoryLists.RemoveAll(listId => listId.Id == list.Id.Id && listId.Version < list.Id.Version);
                        }
                        break;

                    case ListTypes.DefectTemplate:
                        _log.DebugFormat("DefectTemplate List Received : {0}, {1}", list.Id.Id, list.Id.Version);
                        UpdateLatestListVersion(_defectTemplateLists, list.Id);
                        break;

                    case ListTypes.TrackableAsset:
                        // Only a placeholder with the same number and version -1 is replaced by
                        // the exact id, so a trackable list that was never selected is stored but
                        // not added to the selection.
                        ListId temp = new ListId(list.Id.Id, -1);
                        if (_trackableAssetLists.Contains(temp))
                        {
                            _trackableAssetLists.Remove(temp);
                            _trackableAssetLists.Add(list.Id);
                        }
                        break;

                    case ListTypes.Poi:
                        ListId tempPoi = new ListId(list.Id.Id, -1);

                        if (_poiLists.Contains(tempPoi))
                        {
                            _poiLists.Remove(tempPoi);
                            _poiLists.Add(list.Id);
                        }
                        break;
                }

                // Pruning comes after the selections are updated, because
                // ListModel_CheckListBeingUsed consults them to decide what to keep.
                RemoveUnusedLists();

                // POI waypoints are rebuilt only if some selected entry has this list number;
                // category lists always trigger a rebuild, and the other listed types raise their
                // update event.
                if (list.ListType == ListTypes.Poi && _poiLists.Count(a => a.Id == list.Id.Id) > 0)
                {
                    RefreshPoiWayPointsForList(list);
                }
                else if (list.ListType == ListTypes.PoiCategory)
                {
                    RefreshPoiWayPointsForList(list);
                }
                else if (list.ListType == ListTypes.TrackableAsset)
                {
                    TrackableAssetsUpdated?.Invoke();
                }
                else if (list.ListType == ListTypes.DefectTemplate)
                {
                    DefectTemplateUpdated?.Invoke();
                }
                else if (list.ListType == ListTypes.DefectItemsTemplate)
                {
                    DefectTemplateUpdated?.Invoke();
                }
                else if (list.ListType == ListTypes.IncidentTemplate)
                {
                    IncidentTemplateUpdated?.Invoke();
                }
            }
        }

        /// <summary>
        /// Closes the pending request answered by listId, trying an exact match first and then the
        /// -1 form. The request's retry timer is cleared, and for a -1 match the arrived version is
        /// recorded as the latest. For example, a pending (7,-1) answered by (7,4) stores 7 -&gt;
        /// 4, so later lookups of (7,-1) return (7,4) with no download flagged. Returns null when
        /// nothing was pending.
        /// </summary>
        RequestList CheckListRequests(ListId listId)
        {
            bool isLatest = false;
            RequestList r = null;
            lock (_requestedListsSyncObject)
            {
                if (_requestedLists.ContainsKey(listId))
                {
                    r = _requestedLists[listId];
                    _requestedLists.Remove(listId);
                }
                else
                {
                    ListId listToSearch = new ListId(listId.Id, -1);
                    if (_requestedLists.ContainsKey(listToSearch))
                    {
                        r = _requestedLists[listToSearch];
                        _requestedLists.Remove(listToSearch);
                        isLatest = true;
                    }
                }
            }
            if (r != null)
            {
                // Clearing the cookie stops Timer_ResponseTimedOut from sending this request
                // again.
                Timer.ClearTimer(r.Cookie);
            }
            if (isLatest)
            {
                lock (_latestVersionSyncObject)
                {
                    if (_latestVersionOfList.ContainsKey(listId.Id))
                    {
                        _latestVersionOfList[listId.Id] = listId.Version;
                    }
                    else
                    {
                        _latestVersionOfList.Add(listId.Id, listId.Version);
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Handles lists that carry an owner. An incident template among them becomes the profile's
        /// incident template list number, and the profile is saved.
        /// </summary>
        void OwnerListReceived(object data, int ownerId)
        {
            ListReceived(data);

            var incidentList = data as List;
            if (incidentList != null && incidentList.ListType == ListTypes.IncidentTemplate)
            {
                var currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                currentProfile.IncidentTemplateListId = incidentList.Id.Id;
                currentProfile.SaveProfile();
            }
        }

        /// <summary>
        /// Rebuilds the cache from the database rows of the current profile, then sets up the
        /// incident template and the POI and trackable asset selections. Any exception is logged,
        /// and the method returns with whatever state had been built so far.
        /// </summary>
        void LoadListsFromFile()
        {
            try
            {
                CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];

                var getListTask = Database.GetConnection().Table<ListObject>().Where(c => c.ProfileId == currentProfile.CurrentProfileId).ToListAsync();
                // Blocks until the query completes; Run calls this method synchronously before
                // hooking any events.
                getListTask.Wait();

                _lists.Clear();

                foreach (ListObject lo in getListTask.Result)
                {
                    int readndx = 0;
                    IList list;
                    // The stored ListType chooses the concrete class to decode into; types not
                    // listed decode as the plain List class.
                    switch (lo.ListType)
                    {
                        case (int)ListTypes.Questions:
                            list = new QuestionList();
                            break;
                        case (int)ListTypes.Poi:
                            list = new PoiList();
                            break;
                        case (int)ListTypes.TrackableAsset:
                            list = new TrackableAssetList();
                            break;
                        case (int)ListTypes.DefectItemsTemplate:
                            list = new DefectTypeList();
                            break;
                        default:
                            list = new List();
                            break;
                    }
                    if (list != null)
                    {
                        // Decodes from offset zero of the stored bytes; the list's Id comes from
                        // the decoded data.
                        list.Decode(lo.Data, ref readndx);
                    }
                    // A second row that decodes to an id already loaded is ignored, so the first
                    // row and its key are kept.
                    if (!_lists.ContainsKey(list.Id))
                    {
                        _lists.Add(list.Id, list);
                        lock (_listDbPrimaryKeys)
                        {
                            _listDbPrimaryKeys.Add(list.Id, lo.Id);
                        }
                        if (list.ListType == ListTypes.PoiCategory)
                        {
                            _categoryLists.Add(list.Id);
                        }
                        else if (list.ListType == ListTypes.DefectTemplate)
                        {
                            UpdateLatestListVersion(_defectTemplateLists, list.Id);
                        }
                    }
                }
                // A saved incident template number with no cached version is requested as the
                // latest. Because Run has not yet set _loginService, the request is only queued
                // and is sent later by ReDownloadAllLists. With no saved number, the first cached
                // incident template found is adopted and saved to the profile.
                if (currentProfile.IncidentTemplateListId > 0)
                {
                    var il = _lists.Keys.FirstOrDefault(l => l.Id == currentProfile.IncidentTemplateListId);
                    if (il == null)
                    {
                        GetList(new ListId(currentProfile.IncidentTemplateListId, -1), null);
                    }
                }
                else
                {
                    var defaultIncidentList = _lists.Values.FirstOrDefault(l => l.ListType == ListTypes.IncidentTemplate);
                    if (defaultIncidentList != null)
                    {
                        currentProfile.IncidentTemplateListId = defaultIncidentList.Id.Id;
                        currentProfile.SaveProfile();
                    }
                }

                var listMultiDefaultsTask =
                    Database.GetConnection().Table<ListMultiDefaults>()
                        .Where(c => c.ProfileId == currentProfile.CurrentProfileId)
                        .ToListAsync();
                listMultiDefaultsTask.Wait();

                // With no saved defaults, every cached POI and trackable asset list is selected by
                // its exact id. Otherwise each saved row becomes a -1 placeholder that resolves to
                // the newest cached copy. POI rows are added without a duplicate check, trackable
                // asset rows with one.
                if (listMultiDefaultsTask.Result.Count == 0)
                {
                    foreach (var kvp in _lists.Where(a => a.Value.ListType == ListTypes.Poi).ToList())
                    {
                        _poiLists.Add(kvp.Key);
                    }

                    foreach (var kvp in _lists.Where(a => a.Value.ListType == ListTypes.TrackableAsset).ToList())
                    {
                        _trackableAssetLists.Add(kvp.Key);
                    }
                }
                else
                {
                    foreach (var multiDefault in listMultiDefaultsTask.Result)
                    {
                        var listId = new ListId(multiDefault.ListId, -1);
                        switch ((ListTypes)multiDefault.ListType)
                        {
                            case ListTypes.Poi:
                                _poiLists.Add(listId);
                                break;
                            case ListTypes.TrackableAsset:
                                if (!_trackableAssetLists.Contains(listId))
                                {
                                    _trackableAssetLists.Add(listId);
                                }
                                break;
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the error and returns, leaving the cache and selections as they were when
                // the exception occurred.
                _log.Error(string.Format("Error on LoadListsFromFile(): {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Keeps one entry per list number in lists, the highest version. Every entry of that
        /// number lower than the new version or the current maximum is removed, and the new id is
        /// added only if it exceeds the maximum. With (3,1) and (3,2) present, adding (3,5) removes
        /// both and adds (3,5). Adding (3,1) instead removes the existing (3,1), adds nothing and
        /// leaves (3,2). Adding (3,2) changes nothing.
        /// </summary>
        private void UpdateLatestListVersion(List<ListId> lists, ListId id)
        {
            if (lists.Any(n => n.Id == id.Id))
            {
                int maxVersion = lists.Where(n => n.Id == id.Id).Max(n => n.Version);
                lists.RemoveAll(n => n.Id == id.Id && (n.Version < id.Version || n.Version < maxVersion));
                if (maxVersion < id.Version)
                {
                    lists.Add(id);
                }
            }
            else
            {
                lists.Add(id);
            }
        }

        /// <summary>
        /// Precondition: list.Id is not yet in _lists, since Dictionary.Add throws on a duplicate,
        /// so callers check first. The row is inserted with key 0 and the insert is not awaited;
        /// the continuation records lo.Id once it completes, and until then ConvertToListObject
        /// still gives key 0 for this list.
        /// </summary>
        void AddList(IList list)
        {
            _lists.Add(list.Id, list);
            ListObject lo = ConvertToListObject(list);

            Database.GetConnection().InsertAsync(lo).ContinueWith(t =>
                {
                    lock (_listDbPrimaryKeys)
                    {
                        _listDbPrimaryKeys.Add(list.Id, lo.Id);
                    }
                }
            );
        }

        /// <summary>
        /// Replaces the held list and waits for the row update, which targets the row key taken
        /// from _listDbPrimaryKeys.
        /// </summary>
        void EditList(IList list)
        {
            _lists[list.Id] = list;
            ListObject lo = ConvertToListObject(list);
            Database.GetConnection().UpdateAsync(lo).Wait();
        }

        /// <summary>
        /// Removes the list from memory at once; the row delete runs asynchronously, and the stored
        /// key is dropped only after it completes.
        /// </summary>
        void RemoveList(IList list)
        {
            _lists.Remove(list.Id);
            ListObject lo = ConvertToListObject(list);

            Database.GetConnection().DeleteAsync(lo).ContinueWith(t =>
                {
                    lock (_listDbPrimaryKeys)
                    {
                        _listDbPrimaryKeys.Remove(list.Id);
                    }
                }
            );
        }

        /// <summary>
        /// Builds the database row for a list from its encoded bytes, its row key from
        /// _listDbPrimaryKeys (0 when none is recorded), its list type and the current profile
        /// number.
        /// </summary>
        ListObject ConvertToListObject(IList list)
        {
            ListObject lo = new ListObject();
            using (var ms = new MemoryStream())
            {
                list.Encode(ms);
                lo.Data = ms.ToArray();
            }
            lock (_listDbPrimaryKeys)
            {
                if (_listDbPrimaryKeys.ContainsKey(list.Id))
                {
                    lo.Id = _listDbPrimaryKeys[list.Id];
                }
                else
                {
                    lo.Id = 0;
                }
            }
            lo.ListType = (int)list.ListType;
            lo.ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            return lo;
        }

        /// <summary>
        /// Replaces the saved selection of one type for the current profile. Existing rows of that
        /// type are deleted, then one row is inserted per list holding only the list number, which
        /// is why LoadListsFromFile restores them as -1 placeholders. None of these calls is
        /// awaited.
        /// </summary>
        void SaveListMultiDefaults(ListDefaultList defaultLists, ListTypes listType)
        {
            var currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            int profileId = currentProfile.CurrentProfileId;

            Database.GetConnection().ExecuteAsync(
                    "DELETE FROM ListMultiDefaults WHERE ProfileId = ? AND ListType = ?",
                        profileId, (int)listType);

            foreach (var list in defaultLists.Lists)
            {
                ListMultiDefaults multiDefault = new ListMultiDefaults()
                {
                    ListId = list.Id,
                    ListType = (int)listType,
                    ProfileId = profileId
                };
                Database.GetConnection().InsertAsync(multiDefault);
            }
        }

        /// <summary>
        /// Requests the lists that a list refers to, passing ignoreLoginState through. Question,
        /// transfer station, part, job template and POI references are requested at the exact
        /// version given; defect, incident, trackable asset and pre-trip references are requested
        /// as latest (-1). POI category lists and types not handled here reference nothing.
        /// </summary>
        void CheckList(IList list, bool ignoreLoginState)
        {
            _log.DebugFormat("Check list id {0} ver {1}", list.Id.Id, list.Id.Version);
            switch (list.ListType)
            {
                case ListTypes.Questions:
                    foreach (QuestionItem question in list.ListItems)
                    {
                        // Dropdown questions need their option list; standard questions may branch
                        // to a yes follow-up list and a no follow-up list.
                        if (question.QuestionType == QuestionTypes.Dropdown)
                        {
                            GetList(question.ListId, null, ignoreLoginState);
                        }
                        else if (question.QuestionType == QuestionTypes.Standard)
                        {
                            if (question.YesQuestionList != null)
                            {
                                GetList(question.YesQuestionList, null, ignoreLoginState);
                            }
                            if (question.NoQuestionList != null)
                            {
                                GetList(question.NoQuestionList, null, ignoreLoginState);
                            }
                        }
                    }
                    break;

                case ListTypes.TransferStation:
                    foreach (TransferStationItem item in list.ListItems)
                    {
                        if (item.WasteTypeListId.Id > 0)
                        {
                            GetList(item.WasteTypeListId, null, ignoreLoginState);
                        }
                        if (item.MaterialListId.Id > 0)
                        {
                            GetList(item.MaterialListId, null, ignoreLoginState);
                        }
                    }
                    break;

                case ListTypes.PartList:
                    foreach (PartItem item in list.ListItems)
                    {
                        if (item.QuestionList.Id > 0)
                        {
                            GetList(item.QuestionList, null, ignoreLoginState);
                        }
                    }
                    break;

                case ListTypes.JobTemplateList:
                    var jobsModel = GetModel<MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs.JobsModel>("Jobs");
                    // Job template references are fetched only when the jobs model shows job
                    // creation.
                    if (!jobsModel.ShowCreateJobs) break;
                    foreach (JobTemplateItem item in list.ListItems)
                    {
                        foreach (var listId in item.ListIds)
                        {
                            if (listId.Id > 0)
                            {
                                GetList(listId, null, ignoreLoginState);
                            }
                        }
                        if (item.GenericInfo.TitleListId.Id > 0)
                        {
                            GetList(item.GenericInfo.TitleListId, null, ignoreLoginState);
                        }

                    }
                    break;

                case ListTypes.Poi:
                    PoiList poiList = list as PoiList;
                    if (poiList != null && poiList.CategoryListId != null)
                    {
                        GetList(poiList.CategoryListId, null, ignoreLoginState);

                        _log.DebugFormat("Request category list. ListID: {0}, Version: {1}", poiList.CategoryListId.Id, poiList.CategoryListId.Version);
                    }
                    break;

                case ListTypes.PoiCategory:
                    break;
                case ListTypes.DefectTemplate:
                    {
                        // Distinct ensures each defect type list number and question list number
                        // is requested once, even when many items share it.
                        var defectItemsListIds = list.ListItems.OfType<DefectTemplateItem>().Where(n => n.DefectTypeListID > 0).Select(n =>
                            n.DefectTypeListID).Distinct().ToList();

                        var questionListIds = list.ListItems.OfType<DefectTemplateItem>()
                            .Where(n => n.QuestionListId > 0)
                            .Select(n => n.QuestionListId)
                            .Distinct()
                            .ToList();                        

                        foreach (var defectItemsListId in defectItemsListIds)
                        {
                            GetList(new ListId(defectItemsListId, -1), null, ignoreLoginState);
                        }
                        foreach (var questionListId in questionListIds)
                        {
                            GetList(new ListId(questionListId, -1), null, ignoreLoginState);
                        }
                    }
                    break;

                case ListTypes.IncidentTemplate:
                    var questionListIDs = list.ListItems.OfType<IncidentTemplateItem>().Select(n => n.QuestionListId).Distinct().ToList();
                    foreach (var questionListId in questionListIDs)
                    {
                        GetList(new ListId(questionListId, -1), null, ignoreLoginState);
                    }
                    break;

                case ListTypes.DefectItemsTemplate:
                    {
                        var defectItemList = list as DefectTypeList;
                        if (defectItemList != null && defectItemList.DefectSeverityListId > 0)
                        {
                            GetList(new ListId(defectItemList.DefectSeverityListId, -1), null,
                                ignoreLoginState);
                        }
                    }
                    break;

                case ListTypes.TrackableAsset:
                    {
                        // Collects the defect template numbers named by the items, plus the list's
                        // own default template when it is positive and not already present, and
                        // requests each one as the latest version.
                        var trackableAssetList = list as TrackableAssetList;

                        //Need to Check the defect templates in the trackable asset list.
                        var defectTemplateIds = trackableAssetList.ListItems.OfType<TrackableAssetListItem>()
                            .Where(n => n.DefectTemplateUniqueKey.HasValue && n.DefectTemplateUniqueKey.Value > 0)
                            .Select(n => n.DefectTemplateUniqueKey.Value)
                            .Distinct()
                            .ToList();

                        // Also Get Asset's default Defect Template
                        if (trackableAssetList != null)
                        {
                            if (trackableAssetList.DefectTemplateListId.HasValue)
                            {
                                if (trackableAssetList.DefectTemplateListId.Value > 0)
                                {
                                    if (!defectTemplateIds.Contains(trackableAssetList.DefectTemplateListId.Value))
                                    {
                                        defectTemplateIds.Add(trackableAssetList.DefectTemplateListId.Value);
                                    }
                                }
                            }
                        }
                        foreach (var defectTemplateId in defectTemplateIds)
                        {
                            // Get the whole List:
                            GetList(new ListId(defectTemplateId, -1), null, ignoreLoginState);
                        }
                    }
                    break;

                // Both pre-trip variants request each item's list and its yes and no incident
                // lists as the latest version, using only the number from each id.
                case ListTypes.PreTrip:
                case ListTypes.PreTripWithSafeJourney:
                    foreach (TripTemplateItem item in list.ListItems)
                    {
                        if (item.ItemListId.Id > 0)
                        {
                            GetList(new ListId(item.ItemListId.Id, -1), null, ignoreLoginState);
                        }
                        if (item.YesIncidentList != null && item.YesIncidentList.Id > 0)
                        {
                            GetList(new ListId(item.YesIncidentList.Id, -1), null, ignoreLoginState);
                        }
                        if (item.NoIncidentList != null && item.NoIncidentList.Id > 0)
                        {
                            GetList(new ListId(item.NoIncidentList.Id, -1), null, ignoreLoginState);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// True when the MCC provider has a logged-in user or a login in progress; false when the
        /// login service is not yet set (before Run) or the check throws.
        /// </summary>
        bool IsUserLoggedIn()
        {
            try
            {
                if (_loginService == null)
                    return false;

                if (_loginService.UsersLoggedIn("MccLoginProvider").Length > 0)
                {
                    return true;
                }
                if (_loginService.IsLoginInProcess("MccLoginProvider"))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A successful login to the MCC provider schedules the all-lists timer for 10 seconds
        /// later; any of the logout statuses cancels it, along with every pending request timer,
        /// through ClearTimer.
        /// </summary>
        void OnLoginStatusChanged(string providerName, LoginResult result)
        {
            if (providerName.Equals("MccLoginProvider") && result.IsStatusChangeSuccessful)
            {
                if (result.Status == LoginStatus.LoggedIn)
                {
                    _log.Debug("Set Timer for ALL lists to be downloaded");
                    Timer.SetTimer(REQUEST_ALL_LISTS, null, 10000);
                }
                else if (result.Status == LoginStatus.LoggedOut || result.Status == LoginStatus.ForcedLoggedOut || result.Status == LoginStatus.ForcedLoggedOutBase)
                {
                    ClearTimer();
                }
            }
        }

        /// <summary>
        /// Fired by the login timer. Under the request lock, each pending request not yet sent is
        /// sent while comms are on GPRS, and every pending request gets a retry timer staggered a
        /// second apart; with three pending requests the timers expire after 60, 61 and 62 seconds.
        /// </summary>
        void ReDownloadAllLists()
        {
            lock (_requestedListsSyncObject)
            {
                int timeOut = 60000;
                bool isConnected = false;
                if (_service.CurrentCommsState == CommsState.Gprs)
                {
                    isConnected = true;
                }
                foreach (ListId listId in _requestedLists.Keys)
                {
                    if (isConnected && !_requestedLists[listId].RequestSent)
                    {
                        _log.DebugFormat("ReDownload All list Timer timed out - send request to Mcc for list id {0} ver {1}", listId.Id, listId.Version);
                        RequestRefreshLists(listId);
                        _requestedLists[listId].RequestSent = true;
                    }
                    Timer.SetTimer(_requestedLists[listId].Cookie, listId, timeOut);
                    timeOut += 1000;
                }
            }
        }

        /// <summary>
        /// Stops all retries and marks every pending request as unsent, so the next
        /// ReDownloadAllLists after a login sends each one again. The pending entries and their
        /// callbacks are kept.
        /// </summary>
        void ClearTimer()
        {
            Timer.ClearTimer(REQUEST_ALL_LISTS);
            lock (_requestedListsSyncObject)
            {
                foreach (ListId listId in _requestedLists.Keys)
                {
                    _requestedLists[listId].RequestSent = false;
                    Timer.ClearTimer(_requestedLists[listId].Cookie);
                }
            }
        }

        /// <summary>
        /// Finds, in one pass, every held version lower than the highest version of the same
        /// number, and removes it unless a CheckListBeingUsed handler keeps it. With keys met in
        /// the order (4,1), (4,3), (4,2): (4,1) is recorded, (4,3) marks (4,1) and becomes the
        /// highest, and (4,2) is marked because 3 is higher, which leaves only (4,3).
        /// </summary>
        void RemoveUnusedLists()
        {
            Dictionary<int, int> versionList = new Dictionary<int, int>();
            List<ListId> removeLists = new List<ListId>();
            foreach (ListId listId in _lists.Keys)
            {
                if (versionList.ContainsKey(listId.Id))
                {
                    if (versionList[listId.Id] > listId.Version)
                    {
                        removeLists.Add(listId);
                    }
                    else
                    {
                        removeLists.Add(new ListId(listId.Id, versionList[listId.Id]));
                        versionList[listId.Id] = listId.Version;
                    }
                }
                else
                {
                    versionList.Add(listId.Id, listId.Version);
                }
            }
            // Removal happens after the scan, because the scan enumerates _lists.Keys and
            // RemoveList changes that collection.
            foreach (ListId listId in removeLists)
            {
                bool beingUsed = false;
                if (CheckListBeingUsed != null)
                {
                    CheckListBeingUsed(listId, ref beingUsed);
                }
                if (!beingUsed)
                {
                    RemoveList(_lists[listId]);
                }
            }
        }

        /// <summary>
        /// Core lookup. On a miss, or on a version -1 hit that may be stale, the request is
        /// recorded; it is sent at once only when ignoreLoginState is set or a user is logged in,
        /// and a 60-second retry timer is then armed. A second call for a pending id only adds its
        /// callback, unless ignoreLoginState makes it send again. The returned list may be null or
        /// an older version, and callbacks fire only when a list arrives, never for a cache hit.
        /// </summary>
        private IList GetList(ListId listId, ListDownloaded method, bool ignoreLoginState)
        {
            bool downloadRequired;
            IList list = GetListNoDownload(listId, out downloadRequired);
            if (list == null || downloadRequired)
            {
                string cookieName = null;
                lock (_requestedListsSyncObject)
                {
                    if (!_requestedLists.ContainsKey(listId))
                    {
                        cookieName = string.Format(REQUEST_LISTS, listId.Id, listId.Version);
                        _requestedLists.Add(listId, new RequestList(cookieName, method));
                    }
                    else
                    {
                        if (ignoreLoginState)
                        {
                            cookieName = string.Format(REQUEST_LISTS, listId.Id, listId.Version);
                        }
                        if (method != null)
                        {
                            _requestedLists[listId].Methods.Add(method);
                        }
                    }
                }
                // cookieName is null when the id was already pending and ignoreLoginState is
                // false, so repeated lookups do not send duplicate requests.
                if (cookieName != null && (ignoreLoginState || IsUserLoggedIn()))
                {
                    _log.DebugFormat("Request list list id {0} ver {1} form MCC", listId.Id, listId.Version);
                    RequestRefreshLists(listId);
                    _requestedLists[listId].RequestSent = true;
                    Timer.SetTimer(cookieName, listId, 60000);
                }
            }
            else if (list.ListType == ListTypes.Poi || list.ListType == ListTypes.DefectTemplate || list.ListType == ListTypes.IncidentTemplate)
            {
                // A cached POI, defect template or incident template list found without a download
                // is checked again so that the lists it references are fetched.
                CheckList(list, ignoreLoginState);
            }
            return list;
        }

        #endregion

        /// <summary>
        /// One pending request: its timer cookie, the callbacks waiting for the list, and whether
        /// the request has been sent since the last ClearTimer.
        /// </summary>
        private class RequestList
        {
            private string _cookie;
            private List<ListDownloaded> _methods;

            public bool RequestSent { get; set; }
            public string Cookie { get { return _cookie; } }
            public List<ListDownloaded> Methods { get { return _methods; } }

            public RequestList(string cookie, ListDownloaded method)
            {
                _cookie = cookie;
                _methods = new List<ListDownloaded>();
                if (method != null)
                {
                    _methods.Add(method);
                }
            }
        }

        /// <summary>
        /// Handles a new default selection from the server for POI or trackable asset lists: the
        /// in-memory selection is refreshed, then the same selection is saved for the profile.
        /// Other multi-list types are ignored.
        /// </summary>
        void MultiListReceived(object data)
        {
            _log.Debug("Loading Multilists");

            if (data is ListDefaultList defaultLists)
            {
                switch (defaultLists.Type)
                {
                    case ListFleetDefaultsMultiTypes.Poi:
                        RefreshMultiList(_poiLists, defaultLists);
                        SaveListMultiDefaults(defaultLists, ListTypes.Poi);
                        break;
                    case ListFleetDefaultsMultiTypes.TrackableAssetsLists:
                        RefreshMultiList(_trackableAssetLists, defaultLists);
                        SaveListMultiDefaults(defaultLists, ListTypes.TrackableAsset);
                        break;
                }
            }
        }

        /// <summary>
        /// Brings a selection in line with defaultLists. An existing entry is kept only if
        /// defaultLists contains an equal ListId. Each default is looked up through GetList, which
        /// requests it if needed, and is added by the id of the cached list it resolves to, or as
        /// the requested id when nothing is cached. Dropped entries also have their cached list
        /// removed from memory and from the database.
        /// </summary>
        void RefreshMultiList(List<ListId> ids, ListDefaultList defaultLists)
        {
            List<ListId> removeIds = new List<ListId>();
            foreach (ListId listId in ids)
            {
                _log.DebugFormat("Default List: {0}, Version: {1}", listId.Id, listId.Version);
                if (!defaultLists.Lists.Contains(listId))
                {
                    removeIds.Add(listId);
                }
            }
            foreach (ListId listId in defaultLists.Lists)
            {
                IList newList = GetList(listId, null);
                if (newList != null)
                {
                    if (!ids.Contains(newList.Id))
                    {
                        ids.Add(newList.Id);
                        _log.DebugFormat("New list added for {2} list. ListId: {0}, Version: {1}", listId.Id, listId.Version, defaultLists.Type);
                    }
                }
                else
                {
                    _log.DebugFormat("Request for {2} list. ListId: {0}, Version: {1}", listId.Id, listId.Version, defaultLists.Type);
                    if (!ids.Contains(listId))
                    {
                        ids.Add(listId);
                    }
                }
            }
            foreach (ListId listId in removeIds)
            {
                ids.Remove(listId);
                if (_lists.ContainsKey(listId))
                {
                    RemoveList(_lists[listId]);
                }
                _log.DebugFormat("{2} List Removed. ListId: {0}, Version: {1}", listId.Id, listId.Version, defaultLists.Type);
            }

            // POI changes rebuild the waypoints from the full selection; trackable asset changes
            // raise TrackableAssetsUpdated.
            switch (defaultLists.Type)
            {
                case ListFleetDefaultsMultiTypes.Poi:
                    _log.Debug("Refresh poi waypoints after poi list removal");
                    RefreshAllPois();
                    return;
                case ListFleetDefaultsMultiTypes.TrackableAssetsLists:
                    TrackableAssetsUpdated?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds waypoints for every selected POI list against every selected category list.
        /// </summary>
        void RefreshAllPois()
        {
            List<IList> poiLists = GetPoiLists();
            List<IList> categoryLists = GetPoiCategories();
            RefreshPoiWayPoints(poiLists, categoryLists);
        }

        /// <summary>
        /// Under _savingCheckWaypoints, removes every PoiWayPoint from the waypoint model and then
        /// adds waypoints for the POI lists passed in. A POI list gets one waypoint per item when
        /// its category list is among categoryLists and holds a matching category item.
        /// BulkChangeInProgress is set before the changes and cleared after them. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        void RefreshPoiWayPoints(List<IList> poiLists, List<IList> categoryLists)
        {
            try
            {
                lock (_savingCheckWaypoints)
                {
                    if (_checkWaypointModel != null)
                    {
                        _checkWaypointModel.BulkChangeInProgress = true;
                        _checkWaypointModel.RemoveAll<PoiWayPoint>();
                    }
                    _log.Debug("Start - Refresh Poiwaypoints");
                    _log.DebugFormat("PoiLists : {0}, CategoryLists: {1}", poiLists.Count, categoryLists.Count);
                    int addedCount = 0;
                    foreach (IList l in poiLists)
                    {
                        //Find category list
                        PoiList poiList = l as PoiList;
                        IList categoryList = null;
                        foreach (IList category in categoryLists)
                        {
                            // Category lists are matched by number only, so whichever version was
                            // passed in is used.
                            if (category.Id.Id == poiList.CategoryListId.Id)
                            {
                                categoryList = category;
                                break;
                            }
                        }
                        if (categoryList != null)
                        {
                            CategoryItem categoryItem = null;

                            foreach (CategoryItem category in categoryList.ListItems)
                            {
                                // A category item matches on either its item id or its unique key.
                                if (category.ItemId == poiList.CategoryListItemId || category.UniqueKey == poiList.CategoryListItemUniqueKey)
                                {
                                    categoryItem = category;
                                    break;
                                }
                            }

                            if (categoryItem != null)
                            {
                                addedCount += poiList.ListItems.Count;
                                foreach (PoiListItem item in poiList.ListItems)
                                {
                                    PoiWayPoint checkWaypoint = new PoiWayPoint(poiList.Id, item, categoryItem);
                                    if (_checkWaypointModel != null)
                                    {
                                        _checkWaypointModel.AddCheckWaypoint(checkWaypoint);
                                    }
                                    else
                                        _log.Debug("CheckWaypointsModel is null");
                                }
                            }
                            else
                                _log.Debug("CategoryItem is null");
                        }
                    }
                    if (_checkWaypointModel != null)
                    {
                        _checkWaypointModel.BulkChangeInProgress = false;
                    }
                    _log.DebugFormat("End - Refresh Poiwaypoints. Added: {0}", addedCount);

                    SetPoiCategoryAddresses?.Invoke();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to add poi waypoints", ex);
            }
        }

        /// <summary>
        /// Rebuilds waypoints after one list arrives. For a category list, the selected POI lists
        /// are paired with just that category; for a POI list, that list is paired with all
        /// selected categories.
        /// </summary>
        void RefreshPoiWayPointsForList(List list)
        {
            if (list != null)
            {
                List<IList> poiLists = new List<IList>();
                List<IList> categoryLists = new List<IList>();
                if (list.ListType == ListTypes.PoiCategory)
                {
                    poiLists = GetPoiLists();
                    categoryLists.Add(list);

                    for (int i = 0; i < poiLists.Count; i++)
                    {
                        PoiList poiList = poiLists[i] as PoiList;
                        if (poiList != null && poiList.CategoryListId.Id != list.Id.Id)
                        {
                            poiLists.RemoveAt(i);
                        }
                    }
                }
                else if (list.ListType == ListTypes.Poi)
                {
                    categoryLists = GetPoiCategories();
                    poiLists.Add(list);
                }

                RefreshPoiWayPoints(poiLists, categoryLists);
            }
        }

        /// <summary>
        /// Requests each trackable asset trailer list named in the segment, and each trailer's
        /// defect template as the latest version.
        /// </summary>
        private void DataHandler_OnFleetTrailersReceived(SendFleetTrailersSegment data)
        {
            // Ensure our trackable assets lists are up to date:
            foreach (ListId list in data.TrackableAssetTrailerLists)
            {
                GetList(list, null);
            }

            // Also Get all the defect templates as we may need them:
            foreach (var asset in data.Trailers)
            {
                if (asset.DefectTemplateListId.HasValue)
                {
                    GetList(new ListId(asset.DefectTemplateListId.Value, -1), null);
                }
            }
        }

        /// <summary>
        /// Requests the start and end question lists of a received safe journey plan.
        /// </summary>
        /// <param name="data"></param>
        private void DataHandler_OnSafeJourneyPlanReceived(SafeJourneyPlanSegment data)
        {
            // The start and end question lists are requested at the versions given in the plan,
            // and only when they are present with a positive number.
            if (data.StartQuestionListId != null && data.StartQuestionListId.Id > 0)
            {
                GetList(data.StartQuestionListId, null);
            }

            if (data.EndQuestionListId != null && data.EndQuestionListId.Id > 0)
            {
                GetList(data.EndQuestionListId, null);
            }
        }

        /// <summary>
        /// Sends a request carrying the version already held, as worked out by
        /// GetCurrentListVersion.
        /// </summary>
        void RequestRefreshLists(ListId id)
        {
            var version = GetCurrentListVersion(id);
            _service.DataHandler.SendListRequest(id, version);
        }

        /// <summary>
        /// Returns the highest cached version for a -1 id, or the given version when that exact id
        /// is cached; when nothing matches, FirstOrDefault yields 0. With (9,1) and (9,4) cached,
        /// it gives 4 for (9,-1), 1 for (9,1) and 0 for (9,2).
        /// </summary>
        private int GetCurrentListVersion(ListId id)
        {
            if (id.Version == -1)
            {
                return _lists.Keys.Where(n => n.Id == id.Id).OrderByDescending(n => n.Version).Select(n => n.Version).FirstOrDefault();
            }
            return _lists.Keys.Where(n => n.Id == id.Id && n.Version == id.Version).Select(n => n.Version).FirstOrDefault();
        }

        /// <summary>
        /// Startup, after Initialise. Lists are loaded before the data handler is hooked, and
        /// _service must be set here before any request is sent, because RequestRefreshLists and
        /// the timer handler use it.
        /// </summary>
        public void Run()
        {
            LoadListsFromFile();

            _service = ServicesList.Instance["Mcc"] as InterfaceCommsService;
            IMccDataHandler dataHandler = _service.DataHandler;
            dataHandler.OnGenericList += new MccDataReceived(ListReceived);
            dataHandler.OnDelayReasonList += new MccDataReceived(ListReceived);
            dataHandler.OnDivisionList += new MccDataReceived(ListReceived);
            dataHandler.OnRejectReasonList += new MccDataReceived(ListReceived);
            dataHandler.OnPalletTypeList += new MccDataReceived(ListReceived);
            dataHandler.OnTrailerList += new MccDataReceived(ListReceived);
            dataHandler.OnVehicleUsageList += new MccDataReceived(ListReceived);
            dataHandler.OnPickupQuestions += new MccDataReceived(ListReceived);
            dataHandler.OnDeliveryQuestions += new MccDataReceived(ListReceived);
            dataHandler.OnJobTemplates += new MccDataReceived(ListReceived);
            dataHandler.OnPredefinedMessagesList += new MccDataReceived(ListReceived);
            dataHandler.OnFuelStations += new MccDataReceived(ListReceived);
            dataHandler.OnFleetEmailAddress += new MccOwnerDataReceived(OwnerListReceived);
            dataHandler.OnDriverEmailAddress += new MccOwnerDataReceived(OwnerListReceived);
            dataHandler.OnPreTrip += new MccDataReceived(PreTripReceived);
            dataHandler.OnPostTrip += new MccDataReceived(ListReceived);
            dataHandler.OnPhoneBook += new MccOwnerDataReceived(OwnerListReceived);
            dataHandler.OnAddressBook += new MccOwnerDataReceived(OwnerListReceived);
            dataHandler.OnMassSchemeList += new MccDataReceived(ListReceived);
            dataHandler.OnMultiList += new MccDataReceived(MultiListReceived);
            dataHandler.OnFleetTrailersReceived += DataHandler_OnFleetTrailersReceived;
            dataHandler.OnSafeJourneyPlanReceived += DataHandler_OnSafeJourneyPlanReceived;
            dataHandler.OnDefectTemplateListReceived += new MccDataReceived<IList>(ListReceived);
            // Incident templates go through the owner path so that the profile's incident template
            // number is updated.
            dataHandler.OnIncidentTemplateListReceived += list => OwnerListReceived(list, 0);
            // An acknowledgement for a list request closes the pending request and stops its
            // retries, even though no list arrives.
            dataHandler.OnRequestListAckSegmentReceived += new MccDataReceived<RequestListAckSegment>(RequestListAckSegmentReceived);
            dataHandler.OnPreTripTemplate += new MccDataReceived(PreTripReceived);
            dataHandler.OnPostTripTemplate += new MccDataReceived(ListReceived);
            dataHandler.OnFuelTypesListReceived += new MccDataReceived<IList>(ListReceived);
            // Every timer expiry is routed to Timer_ResponseTimedOut, which tells the cookies
            // apart.
            Timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(Timer_ResponseTimedOut);
            _checkWaypointModel = GetModel<ICheckWaypointModel>("CheckWaypoint");
            _loginService = (LoginService)ServicesList.Instance["LoginService"];
            _loginService.OnLoginStatusChanged += new LoginStatusChanged(OnLoginStatusChanged);

            // Covers a login that happened before the status handler was hooked, which would
            // otherwise never arm the all-lists timer.
            if (_loginService.UsersLoggedIn("MccLoginProvider").Length > 0)
            {
                _log.Debug("Set Timer for ALL lists to be downloaded");
                Timer.SetTimer(REQUEST_ALL_LISTS, null, 10000);
            }

            CheckListBeingUsed += new IsListBeingUsed(ListModel_CheckListBeingUsed);

            // Requests whatever the stored lists refer to; with a user logged in the requests are
            // sent now, otherwise they are only queued.
            foreach (IList list in _lists.Values)
            {
                CheckList(list, false);
            }
            // Finally builds the POI waypoints from the loaded selections.
            RefreshAllPois();
        }

        private void RequestListAckSegmentReceived(RequestListAckSegment data)
        {
            CheckListRequests(data.ListId);
        }

        /// <summary>
        /// Decides whether an older version survives pruning. A category version is kept if it is
        /// selected, or if it is the newest cached version of its number and some cached POI list
        /// refers to that number. POI and trackable asset versions are kept only if their exact id
        /// is selected, so a -1 placeholder does not match. Lists of other types are never kept by
        /// this handler.
        /// </summary>
        void ListModel_CheckListBeingUsed(ListId listId, ref bool isBeingUsed)
        {
            var list = GetListNoDownload(listId);
            if (list != null)
            {
                if (list.ListType == ListTypes.PoiCategory)
                {
                    if (_categoryLists.Contains(listId))
                    {
                        isBeingUsed = true;
                    }
                    else
                    {
                        int latestVersion = -1;
                        bool isUsed = false;
                        foreach (var l in _lists.Values)
                        {
                            if (l.ListType == ListTypes.PoiCategory && l.Id.Id == listId.Id && l.Id.Version > latestVersion)
                            {
                                latestVersion = l.Id.Version;
                            }
                            if (l.ListType == ListTypes.Poi && (l as PoiList).CategoryListId.Id == listId.Id)
                            {
                                isUsed = true;
                            }
                        }
                        // listId.Version >= latestVersion holds only for the newest cached
                        // version, because the scan includes listId itself.
                        if (listId.Version >= latestVersion && isUsed)
                        {
                            isBeingUsed = true;
                        }
                    }
                }

                if (list.ListType == ListTypes.Poi)
                {
                    if (_poiLists.Contains(listId))
                    {
                        isBeingUsed = true;
                        return;
                    }
                }
                else if (list.ListType == ListTypes.TrackableAsset)
                {
                    if (_trackableAssetLists.Contains(listId))
                    {
                        isBeingUsed = true;
                        return;
                    }
                }
            }
        }
    }
}
