/*
 * Decodes driver-points packets from the MCC into data objects and raises one event per packet
 * kind, and builds driver-points requests to send back. Incoming bytes enter through
 * ParseDataPacket, which decodes a DeviceLayer and dispatches each segment by its type to a Parse
 * method. Each Parse method copies the segment into data classes, logs it, raises its event, and
 * then reports the packet type through OnPacketReceived. Outgoing requests are filled with the
 * fleet and vehicle stored by UpdateFleetAndVehicle and wrapped by SendMessageToMcc with the
 * stored unit key, so that call must come before any request; Initialise supplies the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
  public class DriverPointsMcc : IMccInterface
  {
    public delegate void CurrentScoreChanged(int driver, DriverDeductions deductions);
    public delegate void RulesConfigChanged(Data.DriverPoints.Rules rules);
    public delegate void HistoryChanged(int driver, DriverDeductions deductions, DateTime date);
    public delegate void GraphsConfigChanged(Graphs graphs);
    public delegate void GraphDataChanged(int driver, int labelId, LabelDataForWeek data);
    public delegate void PointsReinstated(int driver, List<RuleBreakData> reinstatedPoints);

    private static readonly ILog _log = LogManager.GetLogger(typeof(DriverPointsMcc));
    /// <summary>
    /// Read by SendMessageToMcc as the channel for every outgoing packet; set by Initialise or the
    /// Channel property.
    /// </summary>
    private int _channel;
    /// <summary>
    /// Fleet, vehicle and unit key stay at their defaults until UpdateFleetAndVehicle runs, and
    /// every request copies them as they are at send time.
    /// </summary>
    private int _fleetId;
    private int _vehicleId;
    private UnitKey _unitKey;
    private string _name;

    public event CurrentScoreChanged OnCurrentScoreChanged;
    public event PointsReinstated OnPointsReinstated;
    public event RulesConfigChanged OnRulesConfigChanged;
    public event HistoryChanged OnHistoryChanged;
    public event GraphsConfigChanged OnGraphsConfigChanged;
    public event GraphDataChanged OnGraphDataChanged;

    /// <summary>
    /// Builds DriverDeductions from the score segment, raises OnCurrentScoreChanged and then
    /// OnPointsReinstated, so subscribers see the new score before the reinstated breaks. Any
    /// exception, including one thrown by a subscriber, is logged by message only and skips
    /// SafePacketReceived, so OnPacketReceived fires only for packets that were fully handled.
    /// </summary>
    private void ParseCurrentScore(SegmentLayer segment)
    {
      try
      {
        var segmentCurrentScore = new SendDriverCurrentScoreSegment(segment);
        
        var ruleBreaks = new List<RuleBreakData>();
        foreach (var b in segmentCurrentScore.RuleBreaks)
        {
          // Times arrive from the segment and are turned into local time here; the Request methods
          // do the reverse with ToUniversalTime.
          ruleBreaks.Add(new RuleBreakData
          {
            RuleId = b.Id,
            Points = b.Points,
            Name = b.Name,
            Time = b.Time.ToLocalTime(),
            Location = b.Location,
            Expires = b.Expires.ToLocalTime(),
            ReasonCode = b.ReasonCode
          });
        }
        
        // Date is left unset for the current score; only ParseHistory fills it.
        var deductions = new DriverDeductions
        {
          Score = segmentCurrentScore.Total,
          Deductions = ruleBreaks,
          DriverId = segmentCurrentScore.Driver
        };
        _log.InfoFormat("Current Score cmd received: {0} for driver {1} with {2} rule breaks",
          segmentCurrentScore.Total, segmentCurrentScore.Driver, ruleBreaks.Count);

        OnCurrentScoreChanged?.Invoke(segmentCurrentScore.Driver, deductions);

        // The null-conditional Count makes a null reinstated list compare as false, so the event
        // needs the flag set and at least one reinstated break.
        if (segmentCurrentScore.PointsReinstated && segmentCurrentScore.ReinstatedRuleBreak?.Count > 0)
        {
          var reinstatedRuleBreaks = segmentCurrentScore.ReinstatedRuleBreak.Select(b =>
            new RuleBreakData { RuleId = b.Id,
                      Points = b.Points,
                      Name = b.Name,
                      Time = b.Time.ToLocalTime(),
                      Location = b.Location,
                      Expires = b.Expires.ToLocalTime(),
                      ReasonCode = b.ReasonCode}).ToList();
          OnPointsReinstated?.Invoke(segmentCurrentScore.Driver, reinstatedRuleBreaks);
        }

        SafePacketReceived(MCCPacketType.DriverPointsCurrentScore);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints Current Score Packet. {0}", e.Message);
      }
    }

    /// <summary>
    /// Handles the older rule group segment, which carries only id, name, points and expiry per
    /// rule; ParseRulesConfig2 handles the versioned form.
    /// </summary>
    private void ParseRulesConfig(SegmentLayer segment)
    {
      try
      {
        var segmentRules = new SendVehicleRuleGroupSegment(segment);
        
        var rules = new Data.DriverPoints.Rules
        {
          GroupId = segmentRules.GroupId,
          GroupMajorVersion = segmentRules.Major,
          GroupMinorVersion = segmentRules.Minor,
          DriverRules = new List<RuleData>()
        };
        foreach (var rule in segmentRules.Rules)
        {
          rules.DriverRules.Add(new RuleData
          {
            RuleId = rule.Id,
            Name = rule.Name,
            Points = rule.Points,
            ExpiresIn = rule.ExpiresIn
          });
        }
        _log.DebugFormat("Rules Config cmd received: id {0} version {1}.{2}", segmentRules.GroupId, segmentRules.Major,
          segmentRules.Minor);

        OnRulesConfigChanged?.Invoke(rules);

        SafePacketReceived(MCCPacketType.DriverPointsRulesConfig);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints Rule Config Packet. {0}", e.Message);
      }
    }

    private void ParseHistory(SegmentLayer segment)
    {
      try
      {
        var segmentHistory = new SendDriverHistorySegment(segment);
        // short is signed but should be showing total left to do more than 100
        // fix up the -ve number if there is a sign wrap around
        if (segmentHistory.TotalLeft > 100)
        {
          _log.DebugFormat("History cmd Total Left {0} is greater than 100, so must be a negative number", segmentHistory.TotalLeft);
          // Any value above 100 is taken as a wrapped negative. For example 65535 gives -1 -
          // (65535 - 65535) = -1, and 65530 gives -1 - 5 = -6; values from 0 to 100 pass through
          // unchanged.
          segmentHistory.TotalLeft = -1 - (ushort.MaxValue - segmentHistory.TotalLeft);
          _log.DebugFormat("History cmd new Total Left {0}", segmentHistory.TotalLeft);
        }

        // Converted once so the same local date goes into the deductions, the log line and the
        // event.
        var date = segmentHistory.Date.ToLocalTime();
        
        var ruleBreaks = new List<RuleBreakData>();
        foreach (var b in segmentHistory.RuleBreaks)
        {
          ruleBreaks.Add(new RuleBreakData
          {
            RuleId = b.Id,
            Points = b.Points,
            Name = b.Name,
            Time = b.Time.ToLocalTime(),
            Location = b.Location,
            Expires = b.Expires.ToLocalTime(),
            ReasonCode = b.ReasonCode
          });
        }
        
        // For history the score is the corrected TotalLeft, which may be negative after the wrap
        // fix above.
        var deductions = new DriverDeductions
        {
          Score = segmentHistory.TotalLeft,
          Deductions = ruleBreaks,
          DriverId = segmentHistory.Driver,
          Date = date
        };
        _log.DebugFormat("History cmd for {3} received: {0} for driver {1} with {2} rule breaks",
          segmentHistory.TotalLeft, segmentHistory.Driver, ruleBreaks.Count, date);

        OnHistoryChanged?.Invoke(segmentHistory.Driver, deductions, date);

        SafePacketReceived(MCCPacketType.DriverPointsHistory);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints History Packet. {0}", e.Message);
      }
    }

    /// <summary>
    /// Copies the graph group into Graphs, keeping each graph's labels in the order the segment
    /// lists them.
    /// </summary>
    private void ParseGraphsConfig(SegmentLayer segment)
    {
      try
      {
        var segmentGraph = new SendGraphsSegment(segment);

        var graphConf = new Graphs
        {
          GroupId = segmentGraph.Id,
          GroupVersion = segmentGraph.GraphVersion,
          GraphDescriptions = new List<GraphDescription>()
        };
        foreach (var graph in segmentGraph.Graphs)
        {
          var desc = new GraphDescription
          {
            GraphId = graph.Id,
            Title = graph.Title,
            DataLabels = new List<GraphLabelDescription>()
          };
          foreach (var label in graph.DataLabels)
          {
            desc.DataLabels.Add(new GraphLabelDescription
            {
              LabelId = label.Id,
              LabelType = label.LabelType,
              Name = label.Name,
              Colour = label.Colour
            });
          }
          graphConf.GraphDescriptions.Add(desc);
        }
        // Logs the segment version of the reply next to the graph version; RequestGraphConfig asks
        // for segment version 2.
        _log.InfoFormat("Graphs Config cmd received: id {0} graph version {1}, segment version {2}", segmentGraph.Id, segmentGraph.GraphVersion, segment.Version);

        OnGraphsConfigChanged?.Invoke(graphConf);

        SafePacketReceived(MCCPacketType.DriverPointsGraphsConfig);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints Graph Config Packet. {0}", e.Message);
      }
    }

    private void ParseGraphData(SegmentLayer segment)
    {
      try
      {
        var segmentGraphData = new SendGraphDataSegment(segment);

        var start = segmentGraphData.Start.ToLocalTime();
        // The label data is indexed Sunday first, 0 to 6. A segment with fewer than seven entries
        // throws, which the catch below logs, and no event is raised.
        var data = new LabelDataForWeek
        {
          StartDate = start,
          Sunday = segmentGraphData.GraphLabelData[0],
          Monday = segmentGraphData.GraphLabelData[1],
          Tuesday = segmentGraphData.GraphLabelData[2],
          Wednesday = segmentGraphData.GraphLabelData[3],
          Thursday = segmentGraphData.GraphLabelData[4],
          Friday = segmentGraphData.GraphLabelData[5],
          Saturday = segmentGraphData.GraphLabelData[6]
        };
        _log.InfoFormat("Graphs Data cmd received: driver {0}, label id {1}, start {2}", segmentGraphData.Driver,
          segmentGraphData.GraphLabelId, start);

        OnGraphDataChanged?.Invoke(segmentGraphData.Driver, segmentGraphData.GraphLabelId, data);

        SafePacketReceived(MCCPacketType.DriverPointsGraphData);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints Graph Data Packet. {0}", e.Message);
      }
    }

    /// <summary>
    /// Handles the versioned rule group segment, which adds alert text, audio settings,
    /// auto-dismiss time and reason code to each rule. It raises the same event and reports the
    /// same packet type as ParseRulesConfig, so subscribers cannot tell which format arrived.
    /// </summary>
    private void ParseRulesConfig2(SegmentLayer segment)
    {
      try
      {
        var segmentRules = new SendVehicleRuleGroupWithVersionSegment(segment);

        var rules = new Data.DriverPoints.Rules
        {
          GroupId = segmentRules.GroupId,
          GroupMajorVersion = segmentRules.Major,
          GroupMinorVersion = segmentRules.Minor,
          DriverRules = new List<RuleData>()
        };
        foreach (var rule in segmentRules.Rules)
        {
          rules.DriverRules.Add(new RuleData
          {
            RuleId = rule.Id,
            Name = rule.Name,
            Points = rule.Points,
            ExpiresIn = rule.ExpiresIn,
            AlertMessage = rule.AlertMessage,
            AudioAlert = rule.AudioAlert,
            AudioMessage = rule.AudioMessage,
            AutoDismissAfter = rule.AutoDismissAfter,
            ReasonCode = rule.ReasonCode
          });
        }
        _log.DebugFormat("Rules Config cmd received: id {0} version {1}.{2}", segmentRules.GroupId, segmentRules.Major,
          segmentRules.Minor);

        OnRulesConfigChanged?.Invoke(rules);

        SafePacketReceived(MCCPacketType.DriverPointsRulesConfig);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading DriverPoints Rule Config Packet. {0}", e.Message);
      }
    }

    /// <summary>
    /// The reply comes back asynchronously through ParseCurrentScore and OnCurrentScoreChanged, not
    /// as a return value.
    /// </summary>
    public void RequestCurrentScore(int driver)
    {
      var requestSegment = new RequestDriverCurrentScoreSegment();
      requestSegment.Driver = driver;
      requestSegment.Fleet = _fleetId;
      requestSegment.Vehicle = _vehicleId;
      _log.DebugFormat("requesting Driver's {0} current score", driver);
      SendMessageToMcc(requestSegment, MCCPacketType.DriverPointsCurrentScore);
    }

    /// <summary>
    /// The requested id and version go out as given; the reply is handled by ParseRulesConfig or
    /// ParseRulesConfig2 depending on the segment type the MCC sends.
    /// </summary>
    public void RequestRuleGroup(int id, int major, int minor)
    {
      var requestSegment = new RequestVehicleRuleGroupSegment();
      requestSegment.Fleet = _fleetId;
      requestSegment.Vehicle = _vehicleId;
      requestSegment.GroupId = id;
      requestSegment.Major = major;
      requestSegment.Minor = minor;
      _log.DebugFormat("requesting rule group {0}, version {1}.{2} ", id, major, minor);
      SendMessageToMcc(requestSegment, MCCPacketType.DriverPointsRulesConfig);
    }

    public void RequestDriverHistory(int driver, DateTime date)
    {
      var requestSegment = new RequestDriverHistorySegment();
      requestSegment.Fleet = _fleetId;
      requestSegment.Vehicle = _vehicleId;
      requestSegment.Driver = driver;
      // The year test below runs on the UTC value, so a date such as default(DateTime) or any date
      // before 2000 is logged but never sent, and no error is raised.
      requestSegment.Date = date.ToUniversalTime();
      _log.DebugFormat("requesting driver history {0}, date {1}", driver, date);
      if (requestSegment.Date.Year >= 2000)
      {
        SendMessageToMcc(requestSegment, MCCPacketType.DriverPointsHistory);
      }
    }

    public void RequestGraphConfig(int id, int version)
    {
      var requestSegment = new RequestGraphsSegment();
      requestSegment.Fleet = _fleetId;
      requestSegment.Vehicle = _vehicleId;
      requestSegment.GroupId = id;
      requestSegment.GraphVersion = version;
      // Fixes the request segment version at 2 independent of the graph version being asked for.
      requestSegment.Version = 2;
      _log.DebugFormat("requesting graph group {0}, graph version {1}, segment version {2}", id, version, requestSegment.Version);
      SendMessageToMcc(requestSegment, MCCPacketType.DriverPointsGraphsConfig);
    }
    
    public void RequestGraphData(int driver, int labelId, DateTime start, DateTime end)
    {
      var requestSegment = new RequestGraphDataSegment();
      requestSegment.Fleet = _fleetId;
      requestSegment.Vehicle = _vehicleId;
      requestSegment.Driver = driver;
      requestSegment.GraphLabelId = labelId;
      requestSegment.Start = start.ToUniversalTime();
      requestSegment.Stop = end.ToUniversalTime();
      _log.DebugFormat("requesting graph data for label {0}, between {1} and {2} ", labelId, start, end);
      // Only Start is tested for the year 2000 cutoff; Stop is sent as converted, whatever its
      // value.
      if (requestSegment.Start.Year >= 2000)
      {
        SendMessageToMcc(requestSegment, MCCPacketType.DriverPointsGraphData);
      }
    }
    
    /// <summary>
    /// Wraps a single segment in a DeviceLayer stamped with the stored unit key and hands its bytes
    /// to OnSendMessageToMcc on the current channel.
    /// </summary>
    private void SendMessageToMcc(SegmentLayer segment, MCCPacketType packetType)
    {
      var packet = new DeviceLayer();
      packet.Type = 2;
      packet.UnitId = _unitKey.UnitId;
      packet.Hardware = _unitKey.Hardware;
      packet.SerialNumber = _unitKey.SerialNumber;
      packet.StandardDeviceFlag = true;
      var segments = new List<SegmentLayer>();
      segments.Add(segment);
      packet.Segments = segments;
      OnSendMessageToMcc(packet.GetBytes(), _channel, packetType, false);
    }

    /// <summary>
    /// Stamps the notification with local DateTime.Now, so listeners get the time of parsing, not a
    /// time taken from the packet.
    /// </summary>
    protected void SafePacketReceived(MCCPacketType packetType)
    {
      OnPacketReceived?.Invoke(DateTime.Now, packetType);
    }

    #region IMccInterface implementation

    public event SendMessageToMcc OnSendMessageToMcc;
    public event MccPacketDelegate OnPacketReceived;

    public string Description
    {
      get { return "MCC interface for Driver Points"; }
    }

    public void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
      // Reads the Channel setting with 1 given as the default value.
      _channel = configSection["Channel", 1];
    }

    public string Name
    {
      get { return _name; }
    }

    public int Channel
    {
      get { return _channel; }
      set { _channel = value; }
    }

    public InterfaceType InterfaceType
    {
      get { return InterfaceType.DriverPoints; }
    }

    public bool ReceiveOldProtocolPacketsOnDefaultChannel
    {
      get { return false; }
    }

    public void Dispose()
    {
    }

    public void SetResponseTimer(ResponseTimer timer)
    {
    }
    
    /// <summary>
    /// Must run before any Request method, since those copy the fleet, vehicle and unit key stored
    /// here. The unitFirstInitialised flag is ignored.
    /// </summary>
    public void UpdateFleetAndVehicle(int fleetId, int vehicleId, UnitKey unit, bool unitFirstInitialised)
    {
      _fleetId = fleetId;
      _vehicleId = vehicleId;
      _unitKey = unit;
    }

    #endregion

    #region IVersion implementation

    public string VersionNumber
    {
      // Built from the assembly version, so an assembly at 3.7.x.x reports "3.7".
      get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
    }

    public int MajorNumber
    {
      get { return GetType().Assembly.GetName().Version.Major; }
    }

    public int MinorNumber
    {
      get { return GetType().Assembly.GetName().Version.Minor; }
    }

    public DateTime Date
    {
      // This is the creation time of the assembly file on disk, so copying the file changes it.
      get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
    }

    #endregion

    #region IMccPacketReceiver implementation

    /// <summary>
    /// Acknowledgements and retry failures need no action for this interface, so both report
    /// success without doing anything.
    /// </summary>
    public bool AcknowledgeReceived(IMccPacket packet)
    {
      return true;
    }

    public bool PayloadRetryFail(IMccPacket packet)
    {
      return true;
    }

    public bool IsKeepAlive(IMccPacket packet)
    {
      return false;
    }
    
    /// <summary>
    /// Handles every segment in the packet in order, so one packet can raise several events. Parse
    /// errors inside a segment are caught per segment, but an exception from Decode is not caught
    /// here and reaches the caller. The method returns true whenever Decode succeeds, including
    /// when every segment was unknown.
    /// </summary>
    public bool ParseDataPacket(byte[] payloadData)
    {
      DeviceLayer device = new DeviceLayer();
      device.Decode(payloadData);

      foreach (var segment in device.Segments)
      {
        // A type value with no matching enum member still casts and falls to the default branch,
        // where it is logged and skipped.
        var segType = (DriverPointsSegmentTypes) segment.Type;
        switch (segType)
        {
          case DriverPointsSegmentTypes.SendDriverCurrentScoreSegmentId:
            ParseCurrentScore(segment);
            break;
          case DriverPointsSegmentTypes.SendVehicleRuleGroupSegmentId:
            ParseRulesConfig(segment);
            break;
          case DriverPointsSegmentTypes.SendDriverHistorySegmentId:
            ParseHistory(segment);
            break;
          case DriverPointsSegmentTypes.SendGraphsSegmentId:
            ParseGraphsConfig(segment);
            break;
          case DriverPointsSegmentTypes.SendGraphData:
            ParseGraphData(segment);
            break;
          case DriverPointsSegmentTypes.SendVehicleRuleGroupWithVersionSegmentSegmentId:
            ParseRulesConfig2(segment);
            break;
          default:
            _log.ErrorFormat("DriverPoints Interface received unknown segment {0}", segment.Type);
            break;
        }
      }
      return true;
    }

    #endregion
  }
}
