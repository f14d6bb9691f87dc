/*
 * Keeps the assets on board for the current profile as an in-memory list that mirrors a local
 * database table, and writes one AssetAssociation row for every association, dissociation or
 * redeclare. Run wires it up: it takes the Lists and SafeJourney models, loads the stored assets,
 * relinks them to list items and then subscribes to the comms data handler. Driver actions go
 * through StartAssociation and EndAssociation and may be sent to base. Base messages (changed,
 * error, refresh, sync, warning) update the table and list, clear defects and incidents of removed
 * assets, raise alerts and fire OnAssetsChanged.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Sys.Services;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MelbeMex.Sys.Config;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using TrackableAsset = MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
	public class TrackableAssetsModel : BaseModel, IRunnable
	{
		/// <summary>
		/// Handlers get the model itself and read Assets for the new state; the event is raised
		/// after the list has been changed.
		/// </summary>
		public delegate void TrackableAssetsModelEvent(TrackableAssetsModel assetsModel);
		public event TrackableAssetsModelEvent OnAssetsChanged;

		/// <summary>
		/// Read from the CurrentProfile service on every access, so methods copy it into a local
		/// once and use that for every row they write.
		/// </summary>
		private int currentProfileId
		{
			get { return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId; }
		}

		private List<AssetOnBoard> _trackableAssets;
		/// <summary>
		/// LoadAssets replaces the list instance, so a reference kept by a caller can end up
		/// pointing at an old list.
		/// </summary>
		public List<AssetOnBoard> Assets
		{
			get { return _trackableAssets; }
		}

		private readonly object _syncLockSave = new object();

		private ListModel _listModel;
		private SafeJourneyModel _safeJourneyModel;
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(TrackableAssetsModel));

		public TrackableAssetsModel()
		{
			_trackableAssets = new List<AssetOnBoard>();
		}

		public override void Initialise(string name, IConfigSection configSection)
		{
			base.Initialise(name, configSection);
		}

		/// <summary>
		/// The stored assets are read before this returns, so the relinking that follows sees
		/// them; the list stays empty when the query gives nothing.
		/// </summary>
		private void LoadAssets()
		{
			// Reset first so the list is empty, not left over from an earlier profile, if the
			// query returns null.
			_trackableAssets = new List<AssetOnBoard>();

			// Blocks on the query with Result, so this runs synchronously inside Run before any
			// handler is subscribed.
			var loaded = Database.GetConnection(new CancellationToken()).Table<AssetOnBoard>().Where(c => c.ProfileId == currentProfileId).ToListAsync().Result;
			if (loaded != null)
			{
				_trackableAssets = loaded;
			}
		}

		/// <summary>
		/// Adds the asset to the list without checking for an existing entry, so the same asset
		/// started twice appears twice. The returned value is the association row id, not the asset
		/// id.
		/// </summary>
		private async Task<int> InsertAsset(AssetOnBoard asset)
		{
			int profileID = currentProfileId;
			asset.ProfileId = profileID;

			var conn = Database.GetConnection(new CancellationToken());
			// The asset row is written before the association row is built, so asset.Id read below
			// is the value this insert leaves.
			await conn.InsertAsync(asset);

			// Time is the asset's own start time, not the current time; RemoveAsset uses the
			// current time for the dissociation.
			var aa = new AssetAssociation { Type = AssetAssociation.AssociationType.Association,
											ProfileId = profileID,
											AssetOnBoardId = asset.Id,
											AssetUniqueKey = asset.AssetUniqueId,
											Name = asset.Name,
											SlaveFleetId = asset.SlaveFleetId,
											SlaveVehicleId = asset.SlaveVehicleId,
											Time= asset.StartTime };
			await conn.InsertAsync(aa);

			Assets.Add(asset);
			return aa.Id;
		}

		/// <summary>
		/// Deletes the asset row and logs a dissociation row; the profile comes from the asset, not
		/// from the current profile.
		/// </summary>
		private async Task<int> RemoveAsset(AssetOnBoard asset)
		{
			var conn = Database.GetConnection(new CancellationToken());
			await conn.DeleteAsync(asset);

			var aa = new AssetAssociation { Type = AssetAssociation.AssociationType.Dissociation,
											ProfileId = asset.ProfileId,
											AssetOnBoardId = asset.Id,
											AssetUniqueKey = asset.AssetUniqueId,
											Name = asset.Name,
											SlaveFleetId = asset.SlaveFleetId,
											SlaveVehicleId = asset.SlaveVehicleId,
											Time = DateTime.UtcNow };
			await conn.InsertAsync(aa);

			// If the object is not in the list, the list is reloaded from the table, which drops
			// the asset just deleted.
			if(!Assets.Remove(asset))
			{
				LoadAssets();
			}

			return aa.Id;
		}

		/// <summary>
		/// The database and list are updated before anything is sent, so a failed send still leaves
		/// the asset on board locally.
		/// </summary>
		public async Task<int> StartAssociation(AssetOnBoard assetOnBoard, bool sendToBase)
		{
			int id = await InsertAsset(assetOnBoard);

			//now send
			if(sendToBase)
			{
				var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;

				// TerminalCreationId carries the local association row id; a later warning from
				// base is matched back to that row through this id.
				var assoc = new TrackableAsset.Association { AssetListId = assetOnBoard.AssetListId,
															AssetUniqueId = assetOnBoard.AssetUniqueId,
															AssociationType = TrackableAsset.AssociationTypes.Association,
															TerminalCreationId = id,
															SlaveVehicleId = assetOnBoard.SlaveVehicleId };

				comms.DataHandler.StartAssociation(assoc);
				// Defects and incidents for the new asset are requested with its unique id and
				// slave fleet and vehicle ids.
				comms.DataHandler.RequestAssetsDefects(assetOnBoard.AssetUniqueId, assetOnBoard.SlaveFleetId, assetOnBoard.SlaveVehicleId);
				comms.DataHandler.RequestAssetsIncidents(assetOnBoard.AssetUniqueId, assetOnBoard.SlaveFleetId, assetOnBoard.SlaveVehicleId);
			}

			if(OnAssetsChanged != null)
			{
				OnAssetsChanged(this);
			}

			return id;
		}

		/// <summary>
		/// Works only for an asset already in the list; otherwise it returns 0, writes nothing,
		/// sends nothing and raises no event.
		/// </summary>
		public async Task<int> EndAssociation(AssetOnBoard assetOnBoard, bool sendToBase)
		{
			if(_trackableAssets.Contains(assetOnBoard))
			{
				int id = await RemoveAsset(assetOnBoard);

				//now send
				if (sendToBase)
				{
					var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;

					var assoc = new TrackableAsset.Association { AssetListId = assetOnBoard.AssetListId,
																AssetUniqueId = assetOnBoard.AssetUniqueId,
																AssociationType = TrackableAsset.AssociationTypes.Disassociation,
																TerminalCreationId = id,
																SlaveVehicleId = assetOnBoard.SlaveVehicleId };

					comms.DataHandler.EndAssociation(assoc);

					// Local defects and incidents are cleared only when the end is sent to base;
					// with sendToBase false they stay.
					RemoveAssetFromDefectsAndIncidents(assetOnBoard);
				}

				if(OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}

				return id;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Only logs a ReDeclare row and waits for the insert; the asset list, the base and
		/// OnAssetsChanged are left untouched. Returns the new row id.
		/// </summary>
		public int RedeclareAssociation(AssetOnBoard asset)
		{
			var conn = Database.GetConnection(new CancellationToken());

			var aa = new AssetAssociation { Type = AssetAssociation.AssociationType.ReDeclare,
											ProfileId = asset.ProfileId,
											AssetOnBoardId = asset.Id,
											AssetUniqueKey = asset.AssetUniqueId,
											Name = asset.Name,
											SlaveFleetId = asset.SlaveFleetId,
											SlaveVehicleId = asset.SlaveVehicleId,
											Time = DateTime.UtcNow };

			conn.InsertAsync(aa).Wait();

			return aa.Id;
		}

		/// <summary>
		/// Both list getters forward to the Lists model, which is only set once Run has executed.
		/// </summary>
		public List<IList> GetTrackableAssetLists()
		{
			return _listModel.GetTrackableAssetLists();
		}

		public Dictionary<TrackableAssetListTypes, List<IList>> GetTrackableAssetListsByType()
		{
			return _listModel.GetTrackableAssetListsByType();
		}

		/// <summary>
		/// Handles base removing an asset: finds the first list entry with the same unique id and
		/// removes only that one.
		/// </summary>
		private void AssociationChanged(object data)
		{
			var changed = data as AssociationChangedSegment;

			AssetOnBoard asset = null;
			foreach (var item in _trackableAssets)
			{
				if(item.AssetUniqueId==changed.AssetUniqueId)
				{
					asset = item;
					break;
				}
			}

			if(asset != null)
			{
				// Waits synchronously for the removal so the table and list are updated before the
				// event and alert below.
				RemoveAsset(asset).Wait();

				RemoveAssetFromDefectsAndIncidents(asset);

				if(OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}

				// The alert is skipped when no Alert model is registered; the removal itself has
				// already happened.
				var alertModel = GetModel("Alert") as AlertModel;
				if (alertModel != null)
				{
					var alert = new Alert()
					{
						AlertType = Alert.AlertTypes.TrackableAssetChange,
						MessageMain = "The following <b>asset</b> was <b>removed</b> by base",
						MessageSupp = asset.Name,
						Buttons =
									{
										new Alert.Button(Alert.ButtonTypes.Ok)
									},
						ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired
					};
					alertModel.AddAlert(alert, true);
				}
			}
		}

		/// <summary>
		/// Same removal path as AssociationChanged, used when base rejects an association because
		/// the asset is on another vehicle.
		/// </summary>
		private void AssociationError(object data)
		{
			var error = data as AssociationErrorSegment;

			AssetOnBoard asset = null;
			foreach (var item in _trackableAssets)
			{
				if (item.AssetUniqueId == error.AssetUniqueId)
				{
					asset = item;
					break;
				}
			}

			if (asset != null)
			{
				RemoveAsset(asset).Wait();

				RemoveAssetFromDefectsAndIncidents(asset);

				if (OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}

				var alertModel = GetModel("Alert") as AlertModel;
				if (alertModel != null)
				{
					var alert = new Alert()
					{
						AlertType = Alert.AlertTypes.TrackableAssetError,
						MessageMain = "The following <b>asset</b> has <b>not</b> been added to this vehicle because it is currently on another vehicle",
						MessageSupp = asset.Name,
						Buttons =
									{
										new Alert.Button(Alert.ButtonTypes.Ok)
									},
						ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired
					};
					alertModel.AddAlert(alert, true);
				}
			}
		}

		/// <summary>
		/// Raises an alert when base reports that a recently associated asset was taken from
		/// another vehicle.
		/// </summary>
		private async void DataHandler_OnAssociationWarningReceived(AssociationWarningSegment data)
		{
			int profileID = currentProfileId;
			var currentProfileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
			int fleetId = currentProfileService.CurrentFleetId;
			int vehicleId = currentProfileService.CurrentUnitId;

			// TerminalCreationId from base is the id StartAssociation sent, so this finds the
			// local association row for the current profile.
			var assoc = await Database.GetConnection(new CancellationToken()).Table<AssetAssociation>().Where(n => n.ProfileId == profileID && n.Id == data.TerminalCreationId).FirstOrDefaultAsync();
			if (assoc != null)
			{
				if (!string.IsNullOrWhiteSpace(assoc.Name) && !string.IsNullOrWhiteSpace(data.VehicleName))
				{
					// Only warns for associations under 30 minutes old; e.g. a row stamped 10:00
					// UTC alerts at 10:20 but not at 10:31.
					if (assoc.Time > DateTime.UtcNow.AddMinutes(-30))
					{
						string message;
						// When base names this same fleet and vehicle, the message avoids showing
						// this vehicle's own name as the source.
						if (data.FleetId == fleetId && data.VehicleId == vehicleId)
						{
							message = $"Asset {assoc.Name} was moved from another vehicle";
						}
						else
						{
							message = $"Asset {assoc.Name} was moved from {data.VehicleName}";
						}

						AlertModel alertModel = GetModel<AlertModel>("Alert");

						var alert = new Alert()
						{
							AlertType = Alert.AlertTypes.AssetAssociationWarning,
							MessageMain = message,
							Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
							ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront
						};

						alertModel.AddAlert(alert, true);
					}
				}
			}
		}

		/// <summary>
		/// Reconciles the list against the full set of current associations from base: adds assets
		/// base has that are missing, updates changed ones, and removes ones base no longer lists.
		/// </summary>
		private async void DataHandler_OnAssociationRefreshReceived(AssociationRefreshSegment data)
		{
			try
			{
				int profileID = currentProfileId;
				var assetLists = _listModel.GetTrackableAssetLists().OfType<TrackableAssetList>().ToList();

				var addedAsset = new List<AssetOnBoard>();
				var deletedAsset = new List<AssetOnBoard>();
				var conn = Database.GetConnection(new CancellationToken());

				foreach (var item in data.CurrentAssociations)
				{
					// Match rule: by unique key when base gives one; otherwise by slave vehicle id
					// plus slave fleet id, where a null fleet matches any fleet. E.g. key null,
					// fleet null, vehicle 42 matches any asset with SlaveVehicleId 42.
					var asset = Assets.FirstOrDefault(n =>
					{
						if (item.AssetUniqueKey != null)
						{
							return item.AssetUniqueKey.Value == n.AssetUniqueId;
						}
						else
						{
							return ((item.SlaveFleetId == null || item.SlaveFleetId == n.SlaveFleetId) && item.SlaveVehicleId == n.SlaveVehicleId) ? true : false;
						}
					});

					if (asset == null)
					{
						asset = new AssetOnBoard { ProfileId = profileID };

						if (item.AssetUniqueKey != null)
						{
							// Several list items can share the key; the one with the highest
							// ItemId is used.
							var listItem = assetLists.SelectMany(n => n.ListItems).Where(n => n.UniqueKey == item.AssetUniqueKey).OrderByDescending(n => n.ItemId).FirstOrDefault() as TrackableAssetListItem;
							asset.ListItem = listItem;

							if (listItem != null)
							{
								asset.AssetId = listItem.ItemId;
								asset.DefectTemplateUniqueKey = listItem.DefectTemplateUniqueKey;

								if (asset.DefectTemplateUniqueKey == null)
								{
									// Falls back to the defect template of the asset's own list
									// when the item has none.
									asset.DefectTemplateUniqueKey = assetLists.FirstOrDefault(n => n.Id.Id == item.AssetListId)?.DefectTemplateUniqueKey;
								}
							}
							else
							{
								asset.AssetId = 0;
								asset.DefectTemplateUniqueKey = null;
							}

						}
						else
						{
							asset.ListItem = null;
							asset.AssetId = 0;
							if (item.SlaveVehicleId != null)
							{
								// Assets without a key are trailers, so their defect template
								// comes from the matching SafeJourney trailer.
								var vehicle = _safeJourneyModel.Trailers.FirstOrDefault(s => (item.SlaveFleetId == null || s.FleetID == item.SlaveFleetId.Value) && s.VehicleID == item.SlaveVehicleId.Value);
								asset.DefectTemplateUniqueKey = vehicle == null ? null : vehicle.DefectTemplateUniqueKey;
							}
						}

						asset.Name = item.AssetName;
						// Nullable ids from base are stored as 0 when absent.
						asset.AssetUniqueId = item.AssetUniqueKey ?? 0;
						asset.AssetListId = item.AssetListId ?? 0;
						asset.Name = item.AssetName;
						asset.StartTime = item.AssociationTime;
						asset.SlaveFleetId = item.SlaveFleetId ?? 0;
						asset.SlaveVehicleId = item.SlaveVehicleId ?? 0;
						// As in InsertAsset, the asset row is inserted first so its Id can go into
						// the association row.
						await conn.InsertAsync(asset);

						var assoc = new AssetAssociation { Type = AssetAssociation.AssociationType.Association,
															ProfileId = profileID,
															AssetOnBoardId = asset.Id,
															AssetUniqueKey = asset.AssetUniqueId,
															Name = asset.Name,
															SlaveFleetId = asset.SlaveFleetId,
															SlaveVehicleId = asset.SlaveVehicleId,
															Time = asset.StartTime };

						await conn.InsertAsync(assoc);

						// Collected, not added to Assets yet, so the deletion check below sees
						// only assets that were on board before this refresh.
						addedAsset.Add(asset);
					}
					else
					{
						// Existing assets get only their name and start time refreshed, and the
						// row is written only when one of them differs.
						if (asset.Name != item.AssetName || !asset.StartTime.Equals(item.AssociationTime))
						{
							asset.Name = item.AssetName;
							asset.StartTime = item.AssociationTime;
							await conn.UpdateAsync(asset);
						}
					}
				}

				// Association rows newer than the last id base knows were made locally after base
				// built this list.
				var assetsRecentlyAdded = await conn.Table<AssetAssociation>().Where(n => n.ProfileId == profileID && n.Id > data.LastAssociationId).ToListAsync();

				// An asset is to be deleted when no current association from base matches it under
				// the same rule as above.
				deletedAsset = Assets.Where(n => data.CurrentAssociations.Any(a =>
				{
					if (a.AssetUniqueKey != null)
					{
						return a.AssetUniqueKey.Value == n.AssetUniqueId;
					}
					else
					{
						return ((a.SlaveFleetId == null || a.SlaveFleetId == n.SlaveFleetId) && a.SlaveVehicleId == n.SlaveVehicleId) ? true : false;
					}
				}) == false).ToList();

				foreach (var item in deletedAsset)
				{
					// An asset linked to a newer local row keeps its table row and gets no
					// dissociation row, but it still leaves the in-memory list and loses its
					// defects and incidents.
					if (assetsRecentlyAdded.All(n => n.AssetOnBoardId != item.Id))
					{
						await conn.DeleteAsync(item);

						var assoc = new AssetAssociation { Type = AssetAssociation.AssociationType.Dissociation,
															ProfileId = item.ProfileId,
															AssetOnBoardId = item.Id,
															AssetUniqueKey = item.AssetUniqueId,
															Name = item.Name,
															SlaveFleetId = item.SlaveFleetId,
															SlaveVehicleId = item.SlaveVehicleId,
															Time = DateTime.UtcNow };
						await conn.InsertAsync(assoc);
					}

					RemoveAssetFromDefectsAndIncidents(item);
				}

				// The list is changed only after every database write has succeeded; an exception
				// before here leaves the list unchanged but some rows may already be written.
				Assets.AddRange(addedAsset);
				Assets.RemoveAll(n => deletedAsset.Contains(n));

				if (OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// Returns the highest association row id for the current profile, or 0 when there is none.
		/// </summary>
		public async Task<int> GetLastAssociationId()
		{
			var profileId = currentProfileId;
			var lst = await Database.GetConnection(new CancellationToken()).Table<AssetAssociation>().Where(n => n.ProfileId == profileId).OrderByDescending(n => n.Id).FirstOrDefaultAsync();
			return lst == null ? 0 : lst.Id;
		}

		/// <summary>
		/// Applies an incremental change from base: added associations are handled as in the
		/// refresh, and removed ones are deleted one by one.
		/// </summary>
		private async void DataHandler_OnAssociationSyncReceived(AssociationSyncSegment data)
		{
			try
			{
				int profileID = currentProfileId;
				var assetLists = _listModel.GetTrackableAssetLists().OfType<TrackableAssetList>().ToList();

				var addedAsset = new List<AssetOnBoard>();
				var deletedAsset = new List<AssetOnBoard>();
				var conn = Database.GetConnection(new CancellationToken());
				foreach (var item in data.AddedAssociations)
				{
					var asset = Assets.FirstOrDefault(n =>
					{
						if (item.AssetUniqueKey != null)
						{
							return item.AssetUniqueKey.Value == n.AssetUniqueId;
						}
						else
						{
							return ((item.SlaveFleetId == null || item.SlaveFleetId == n.SlaveFleetId) && item.SlaveVehicleId == n.SlaveVehicleId) ? true : false;
						}
					});

					if (asset == null)
					{
						asset = new AssetOnBoard { ProfileId = profileID };

						if (item.AssetUniqueKey != null)
						{
							var listItem = assetLists.SelectMany(n => n.ListItems).Where(n => n.UniqueKey == item.AssetUniqueKey).OrderByDescending(n => n.ItemId).FirstOrDefault() as TrackableAssetListItem;
							asset.ListItem = listItem;

							if (listItem != null)
							{
								asset.AssetId = listItem.ItemId;
								asset.DefectTemplateUniqueKey = listItem.DefectTemplateUniqueKey;

								if (asset.DefectTemplateUniqueKey == null)
								{
									asset.DefectTemplateUniqueKey = assetLists.FirstOrDefault(n => n.Id.Id == item.AssetListId)?.DefectTemplateUniqueKey;
								}
							}
							else
							{
								asset.AssetId = 0;
								asset.DefectTemplateUniqueKey = null;
							}

						}
						else
						{
							asset.ListItem = null;
							asset.AssetId = 0;
							// Cleared first so a trailer with no match in SafeJourney ends with no
							// template.
							asset.DefectTemplateUniqueKey = null;
							if (item.SlaveVehicleId != null)
							{
								var vehicle = _safeJourneyModel.Trailers.FirstOrDefault(s => (item.SlaveFleetId == null || s.FleetID == item.SlaveFleetId.Value) && s.VehicleID == item.SlaveVehicleId.Value);
								asset.DefectTemplateUniqueKey = vehicle?.DefectTemplateUniqueKey;
							}
						}

						asset.Name = item.AssetName;
						asset.AssetUniqueId = item.AssetUniqueKey ?? 0;
						asset.AssetListId = item.AssetListId ?? 0;
						asset.StartTime = item.AssociationTime;
						asset.SlaveFleetId = item.SlaveFleetId ?? 0;
						asset.SlaveVehicleId = item.SlaveVehicleId ?? 0;
						await conn.InsertAsync(asset);

						var assoc = new AssetAssociation { Type = AssetAssociation.AssociationType.Association,
															ProfileId = profileID,
															AssetOnBoardId = asset.Id,
															AssetUniqueKey = asset.AssetUniqueId,
															Name = asset.Name,
															SlaveFleetId = asset.SlaveFleetId,
															SlaveVehicleId = asset.SlaveVehicleId,
															Time = asset.StartTime };

						await conn.InsertAsync(assoc);

						addedAsset.Add(asset);
					}
					else
					{
						if (asset.Name != item.AssetName || !asset.StartTime.Equals(item.AssociationTime))
						{
							asset.Name = item.AssetName;
							asset.StartTime = item.AssociationTime;
							await conn.UpdateAsync(asset);
						}
					}
				}

				foreach (var item in data.RemovedAssociations)
				{
					// Removed entries are matched with the same key or fleet and vehicle rule;
					// ones not on board are ignored and add no row.
					var asset = Assets.FirstOrDefault(n =>
					{
						if (item.AssetUniqueKey != null)
						{
							return item.AssetUniqueKey.Value == n.AssetUniqueId;
						}
						else
						{
							return ((item.SlaveFleetId == null || item.SlaveFleetId == n.SlaveFleetId) && item.SlaveVehicleId == n.SlaveVehicleId) ? true : false;
						}
					});

					if (asset != null)
					{
						await conn.DeleteAsync(asset);

						var assoc = new AssetAssociation { Type = AssetAssociation.AssociationType.Dissociation,
															ProfileId = asset.ProfileId,
															AssetOnBoardId = asset.Id,
															AssetUniqueKey = asset.AssetUniqueId,
															Name = asset.Name,
															SlaveFleetId = asset.SlaveFleetId,
															SlaveVehicleId = asset.SlaveVehicleId,
															Time = item.AssociationTime };
						await conn.InsertAsync(assoc);

						deletedAsset.Add(asset);

						RemoveAssetFromDefectsAndIncidents(asset);
					}
				}

				Assets.AddRange(addedAsset);
				Assets.RemoveAll(n => deletedAsset.Contains(n));

				if (OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}

				// The alert lists every removed entry from base, including any that were not on
				// board here.
				if (data.RemovedAssociations.Count > 0)
				{
					var removedNames = data.RemovedAssociations.Select(n =>
					{
						if (string.IsNullOrWhiteSpace(n.MasterVehicleName))
						{
							// With no master vehicle name the asset was removed, not moved; the
							// unused name argument is ignored by the format. The user name is
							// shown, or the driver name when there is none.
							return string.Format("{0} was removed at {2} by {3}", n.AssetName, n.MasterVehicleName, n.AssociationTime.ToLocalTime(), n.UserName ?? n.DriverName);
						}
						else
						{
							return string.Format("{0} was moved to {1} at {2} by {3}", n.AssetName, n.MasterVehicleName, n.AssociationTime.ToLocalTime(), n.UserName ?? n.DriverName);
						}
					});


					// Each entry goes on its own line, with later lines indented by one space.
					string removedList = string.Join("\n ", removedNames);

					var alertModel = GetModel<AlertModel>("Alert");

					var alert = new Alert()
					{
						AlertType = Alert.AlertTypes.AssetRemoved,
						MessageMain = removedList,
						Buttons = { new Alert.Button(Alert.ButtonTypes.Ok) },
						ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.BringToFront
					};

					alertModel.AddAlert(alert, true);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// Relinks each asset to its list item by list id and then unique key. An asset with no
		/// match keeps its previous ListItem; nothing is raised when the list is empty.
		/// </summary>
		private void AssetListsUpdated()
		{
			if (_trackableAssets.Count > 0)
			{
				var assetLists = _listModel.GetTrackableAssetLists();

				foreach (var item in _trackableAssets)
				{
					bool found = false;

					foreach (IList ttalist in assetLists)
					{
						if (item.AssetListId == ttalist.Id.Id)
						{
							foreach (ListItem ttalistitem in ttalist.ListItems)
							{
								if (ttalistitem.UniqueKey == item.AssetUniqueId)
								{
									item.ListItem = ttalistitem;
									found = true;
									break;
								}
							}

							if (found)
							{
								break;
							}
						}
					}
				}

				if (OnAssetsChanged != null)
				{
					OnAssetsChanged(this);
				}
			}
		}

		/// <summary>
		/// Defects and incidents are removed by the asset's unique id and slave vehicle id; for a
		/// trailer the unique id is 0.
		/// </summary>
		private void RemoveAssetFromDefectsAndIncidents(AssetOnBoard asset)
		{
			var defectReport = (DefectReportModel)GetModel("DefectReport");
			defectReport.RemoveDefectsForAsset(asset.AssetUniqueId, asset.SlaveVehicleId);

			var incidentReport = GetModel<IncidentReportModel>("IncidentReport");
			incidentReport.RemoveIncidentsForAsset(asset.AssetUniqueId, asset.SlaveVehicleId);
		}

		/// <summary>
		/// Order matters: the models must be set before loading and relinking, and comms handlers
		/// are subscribed last so base messages only arrive once the list is loaded.
		/// </summary>
		public void Run()
		{
			IModelList modelList = ServicesList.Instance["Models"] as IModelList;

			_listModel = modelList.GetModel("Lists") as ListModel;
			_safeJourneyModel = modelList.GetModel("SafeJourney") as SafeJourneyModel;

			_log.Info("Initialising assets model - read saved file");
			LoadAssets();

			_listModel.TrackableAssetsUpdated += AssetListsUpdated;

			// Called once by hand because the list may already be loaded before the subscription
			// above.
			AssetListsUpdated();

			var comms = ServicesList.Instance["Mcc"] as InterfaceCommsService;

			IMccDataHandler mdh = comms.DataHandler;
			mdh.OnAssociationChanged += AssociationChanged;
			mdh.OnAssociationError += AssociationError;
			mdh.OnAssociationSyncReceived += DataHandler_OnAssociationSyncReceived;
			mdh.OnAssociationRefreshReceived += DataHandler_OnAssociationRefreshReceived;
			mdh.OnAssociationWarningReceived += DataHandler_OnAssociationWarningReceived;
		}
	}
}
