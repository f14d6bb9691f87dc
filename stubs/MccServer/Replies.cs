// Stand-in for the MCC server: answers the app's own requests (see Program.cs) from the data folder. Driver points:
// score, day history, the rule group and graph group asked for, graph data from data/driverpoints.xml; defect and incident
// extra data from data/extradata.xml; an asset's defects and incidents from the base's records in data/defects.xml
// and data/incidents.xml; a list from data/lists (acked when the unit has its version already); a defect or incident
// the unit creates is acked with a new id, and so are a job (from its template's list), leg, job action or leg action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.DriverPoints;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Stubs.MccServer
{
	public class Replies
	{
		private readonly string _data;
		private readonly SegmentFile _file;
		private readonly Func<int> _newId;

		public Replies(string data, SegmentFile file, Func<int> newId)
		{
			_data = data;
			_file = file;
			_newId = newId;
		}

		/// <summary>
		/// The answer to a request of the unit, null for a segment that asks for none.
		/// </summary>
		public SegmentLayer Answer(SegmentLayer seg)
		{
			switch (seg)
			{
				case RequestDriverCurrentScoreSegment q:
					List<RuleBreak> active = Breaks(q.Driver).Where(b => b.Expires > DateTime.Now).ToList();
					return new SendDriverCurrentScoreSegment { Driver = q.Driver, Total = Total() - active.Sum(b => b.Points), RuleBreaks = active };
				case RequestDriverHistorySegment q:
					DateTime end = q.Date.Date.AddDays(1);
					List<RuleBreak> breaks = Breaks(q.Driver);
					return new SendDriverHistorySegment { Driver = q.Driver, Date = q.Date,
						TotalLeft = Total() - breaks.Where(b => b.Time < end && b.Expires > end).Sum(b => b.Points),
						RuleBreaks = breaks.Where(b => b.Time >= q.Date.Date && b.Time < end).ToList() };
				case RequestVehicleRuleGroupSegment q:
					return Group("SendVehicleRuleGroupWithVersionSegment[@GroupId='" + q.GroupId + "']", "rule group " + q.GroupId);
				case RequestGraphsSegment q:
					return Group("SendGraphsSegment[@Id='" + q.GroupId + "']", "graph group " + q.GroupId);
				case RequestGraphDataSegment q:
					List<RuleBreak> ruleBreaks = Breaks(q.Driver).Where(b => b.Id == q.GraphLabelId).ToList();
					return new SendGraphDataSegment { Driver = q.Driver, GraphLabelId = q.GraphLabelId, Start = q.Start,
						GraphLabelData = Enumerable.Range(0, 7).Select(d => ruleBreaks.Where(b => b.Time.Date == q.Start.Date.AddDays(d)).Sum(b => b.Points)).ToList() };
				case DefectReqExtraDataSegment q:
					return Find("DefectExtraDataSegment", "DefectId", q.DefectId) ?? new DefectExtraDataSegment { DefectId = q.DefectId };
				case IncidentReqExtraDataSegment q:
					return Find("IncidentExtraDataSegment", "IncidentId", q.IncidentId) ?? new IncidentExtraDataSegment { IncidentId = q.IncidentId };
				case RequestDefectsForAssetSegment q:
					return new DefectsForAssetSegment { AssetUniqueKey = q.AssetUniqueKey, SlaveFleetId = q.SlaveFleetId, SlaveVehicleId = q.SlaveVehicleId,
						DefectItems = ((DefectsSegment)_file.Build(Load("defects.xml"))).DefectItems.Where(d => q.AssetUniqueKey > 0
							? d.AssetUniqueKey == q.AssetUniqueKey : d.FleetID == q.SlaveFleetId && d.VehicleID == q.SlaveVehicleId).ToList() };
				case RequestIncidentsForAssetSegment q:
					return new IncidentsForAssetSegment { AssetUniqueKey = q.AssetUniqueKey, SlaveFleetId = q.SlaveFleetId, SlaveVehicleId = q.SlaveVehicleId,
						IncidentItems = ((IncidentsSegment)_file.Build(Load("incidents.xml"))).IncidentItems.Where(i => q.AssetUniqueKey > 0
							? i.AssetUniqueKey == q.AssetUniqueKey : i.SlaveFleetId == q.SlaveFleetId && i.SlaveVehicleId == q.SlaveVehicleId).ToList() };
				case RequestListSegment q:
					XmlElement list = Directory.GetFiles(Path.Combine(_data, "lists"), "*.xml").Select(Load).FirstOrDefault(l =>
						l.GetAttribute("id") == q.Id.Id.ToString() && (q.Id.Version == -1 || l.GetAttribute("version") == q.Id.Version.ToString()));
					if (list == null || list.GetAttribute("version") == q.CurrentVersion.ToString())
						return new RequestListAckSegment { ListId = q.Id };
					SendListSegment reply = _file.List(list, 0);
					reply.DefaultList = false;
					return reply;
				case UnitCreatedDefectSegment q:
					return new UnitCreatedDefectAckSegment { UnitCreatedId = q.Defect.UnitCreatedId, DefectId = _newId() };
				case UnitCreatedIncidentSegment q:
					return new UnitCreatedIncidentAckSegment { UnitCreatedId = q.Incident.UnitCreatedId, IncidentId = _newId() };
				case UnitCreateJobSegment q:
					return CreatedJob(q);
				case UnitCreateLegSegment q:
					var legIds = new SendCreatedLegIdSegment { JobDispatchId = q.Leg.DispatchId, OriginalLegId = q.Leg.LegId, LegId = _newId() };
					foreach (ILegAction action in q.Leg)
						legIds.LegActionIds[action.LegActionId] = _newId();
					return legIds;
				case UnitCreateJobActionSegment q:
					return new SendCreatedJobActionIdSegment { JobDispatchId = q.JobAction.DispatchId, OriginalJobActionId = q.JobAction.JobActionId, JobActionId = _newId() };
				case UnitCreateLegActionSegment q:
					return new SendCreatedLegActionIdSegment { JobDispatchId = q.DispatchId, LegId = q.LegAction.LegId, OriginalLegActionId = q.LegAction.LegActionId,
						LegActionId = _newId() };
				default:
					return null;
			}
		}

		/// <summary>
		/// A job the unit made from a template: the job the MCC makes of that template (the template item's job element
		/// in data/lists, set as a job file sets a job, of the template's job type) under a new id, with the unit's title
		/// and references. It replaces the unit's job, whose legs and actions keep the unit's ids until their own
		/// replies. None (printed) for a template that no list file has.
		/// </summary>
		private SegmentLayer CreatedJob(UnitCreateJobSegment q)
		{
			XmlElement e = Directory.GetFiles(Path.Combine(_data, "lists"), "*.xml").Select(Load).Where(l => l.GetAttribute("id") == q.JobTemplateListId.Id.ToString())
				.Select(l => l.SelectSingleNode("item[@JobTemplateId='" + q.JobTemplateId + "']/job") as XmlElement).FirstOrDefault(j => j != null);
			if (e == null)
			{
				Console.WriteLine("no job template {0} in list {1} of data/lists, not answered", q.JobTemplateId, q.JobTemplateListId.Id);
				return null;
			}
			var job = (Job)_file.Fill(CreateJobSegment.CreateJob((JobTypes)_file.Parse(typeof(JobTypes), ((XmlElement)e.ParentNode).GetAttribute("JobType"))), e);
			job.DispatchId = _newId();
			job.Title = q.Title;
			job.JobReference = q.JobReference;
			job.JobReferenceInt = q.JobReferenceInt;
			job.DocketNumber = q.DocketNumber;
			return new CreateJobSegment { AllocationId = _newId(), OriginalDispatchId = q.DispatchId, Job = job };
		}

		private XmlElement Load(string file)
		{
			var doc = new XmlDocument();
			doc.Load(Path.Combine(_data, file));
			return doc.DocumentElement;
		}

		/// <summary>
		/// The points a driver starts with.
		/// </summary>
		private int Total()
		{
			return int.Parse(Load("driverpoints.xml").GetAttribute("total"));
		}

		private List<RuleBreak> Breaks(int driver)
		{
			return Load("driverpoints.xml").SelectNodes("driver[@id='" + driver + "']/RuleBreak").Cast<XmlElement>()
				.Select(b => (RuleBreak)_file.Create(b, typeof(RuleBreak))).ToList();
		}

		/// <summary>
		/// The rule or graph group of driverpoints.xml that the unit asked for, in the file's version; none (printed) when
		/// the file has no such group.
		/// </summary>
		private SegmentLayer Group(string path, string name)
		{
			var e = Load("driverpoints.xml").SelectSingleNode(path) as XmlElement;
			if (e == null)
				Console.WriteLine("no {0} in driverpoints.xml, not answered", name);
			return e == null ? null : _file.Build(e);
		}

		private SegmentLayer Find(string segment, string key, int id)
		{
			var e = Load("extradata.xml").SelectSingleNode(segment + "[@" + key + "='" + id + "']") as XmlElement;
			return e == null ? null : _file.Build(e);
		}
	}
}
