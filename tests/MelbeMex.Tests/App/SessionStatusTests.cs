using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Android.Runtime;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Swift;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>The session's models and status as the unit, the MCC, the Shell API and the head see them.</summary>
	[Collection("ServicesList")]
	public class SessionStatusTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;

		public SessionStatusTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		/// <summary>
		/// The packet is handed to the NEC service's non-public handler as though it came from the
		/// unit.
		/// </summary>
		static void FromNec(MessageType type, BasePacket packet)
		{
			object nec = ServicesList.Instance["NEC"];
			nec.GetType().GetMethod("NecPacketReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nec, new object[] { new NECPacket(type, packet.ToByte()), false });
		}

		static T ShellApi<T>(SegmentLayer request, T reply) where T : SegmentLayer
		{
			// An ephemeral loopback port; a missing reply throws after 5 s instead of hanging the
			// test.
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } })
			{
				byte[] bytes = request.GetBytes();
				// The Shell API listens on loopback port 1860.
				udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 1860));
				var from = new IPEndPoint(IPAddress.Any, 0);
				reply.Decode(udp.Receive(ref from));
				return reply;
			}
		}

		[Fact]
		public void UnitIgnitionAndSerialReachTheShellApi()
		{
			FromNec(MessageType.SpecialCommand, new CE_VersionSerialNumber { SerialNumber = "7000123" });
			// Ignition state 1 reads as "Off" and 3 as "On".
			foreach (var ignition in new[] { Tuple.Create(1, "Off"), Tuple.Create(3, "On") })
			{
				FromNec(MessageType.OtherMessage_NonCDMAInitiated_16, new CE_OpertionalStatus { IgnitionState = ignition.Item1 });
				Assert.Equal(ignition.Item2, ShellApi(new RequestStatePacket { State = RequestedState.Ignition }, new CurrentStatePacket()).Value);
			}
			Assert.Equal("7000123", ShellApi(new RequestDeviceInfoPacket(), new DeviceInfoPacket()).SerialNumber);
		}

		[Fact]
		public void BreakStartAndEndGoToTheM16()
		{
			var got = new List<IDPGeneralPacket>();
			// The test takes port 8852 and stands in as the M16.
			using (var m16 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8852)))
			{
				new Thread(() =>
				{
					var from = new IPEndPoint(IPAddress.Any, 0);
					// Only packets that decode without error are kept; the loop ends when
					// disposing the client makes Receive throw.
					try { while (true) { var p = new IDPGeneralPacket(); if (p.Decode(m16.Receive(ref from)) == null) lock (got) got.Add(p); } }
					catch (Exception) { }
				}) { IsBackground = true }.Start();
				var fatigue = _app.Model<FatigueModel>("Fatigue");
				fatigue.SetOnBreak(true, DateTime.Now);
				fatigue.SetOnBreak(false, DateTime.Now);
				Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count(p => p.PacketType == IDPMessageTypes.CmdM16Fatigue) == 2; }, 8000), "no fatigue commands at the M16");
				// Start must come before end, each in the first payload byte.
				lock (got)
					Assert.Equal(new[] { (byte)FatigueSubCommnad.DriverStartsBreak, (byte)FatigueSubCommnad.DriverEndsBreak },
						got.Where(p => p.PacketType == IDPMessageTypes.CmdM16Fatigue).Select(p => p.Payload[0]));
			}
		}

		[Fact]
		public void JobStateChangeIsToldToTheMcc()
		{
			var jobState = _app.Model<JobStateModel>("JobState");
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.MessageSend);
			// Only a state with SendMessage set tells the MCC.
			jobState.CurrentState = jobState.JobStates.First(s => s.SendMessage);
			Assert.Equal("Change State changed to " + jobState.CurrentState.Name, new MessageSendSegment(sent()).Message);
		}

		[Fact]
		public void NewMessageAndNewJobRaiseTheirSystemNotifications()
		{
			var head = Host.Services.OfType<AndroidStartupService>().Single();
			// The head's non-public alert handler is hooked to the session's alerts so that its
			// notifications are raised.
			var added = (Alert.AlertMessageDelegate)Delegate.CreateDelegate(typeof(Alert.AlertMessageDelegate), head, "AlertModel_OnAlertAdded");
			_app.AlertModel.OnAlertAdded += added;
			try
			{
				_peer.SendHandled(_app, new SendMessageToUnitSegment { MessageId = 9401, Message = "Ring base", Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue }, MCCPacketType.Message_Received);
				IJob job = CreateJobSegment.CreateJob(JobTypes.Simple);
				job.DispatchId = 9402;
				job.AddLeg(new Leg { LegId = 9403, DispatchId = 9402, LegNumber = 1, LegType = LegTypes.Delivery, Title = "Site" });
				_peer.SendHandled(_app, new CreateJobSegment { AllocationId = 9400, Job = job }, MCCPacketType.Job);
				// Notifications are keyed by alert type.
				Assert.Contains((int)Alert.AlertTypes.NewDriverMessage, Host.Notifications.Keys);
				Assert.Contains((int)Alert.AlertTypes.NewJob, Host.Notifications.Keys);
			}
			finally
			{
				// Unhooked so later tests do not raise notifications through it.
				_app.AlertModel.OnAlertAdded -= added;
			}
		}

		[Fact]
		public void ClockTapCyclesFromTheStoredDefault()
		{
			var settings = ServiceContainer.Resolve<AppSettingsViewModel>();
			// Another test may have initialised the settings already; they are only initialised
			// once.
			if (!settings.Initialised)
				settings.InitialiseSettings(new AppSettings());
			// The cycle must start from the default, whatever an earlier test left.
			settings.Settings.TimeDisplay = new AppSettings().TimeDisplay;
			var statusBar = ServiceContainer.Resolve<StatusBarViewModel>();
			var shown = new List<DateAndTimeDisplay>();
			for (int tap = 0; tap < 3; tap++)
			{
				statusBar.GoToNextTimeDisplay();
				shown.Add(statusBar.TimeDisplay);
			}
			// Three taps from the default give TimeOnly, DateOnly and DateAndTime.
			Assert.Equal(new[] { DateAndTimeDisplay.TimeOnly, DateAndTimeDisplay.DateOnly, DateAndTimeDisplay.DateAndTime }, shown.ToArray());
		}

		[Fact]
		public void MessagesReadOrDeletedAsTheyArriveStaySoInTheDatabase()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			// Forty messages, 9301 to 9340: the 20 even ids are read and the 20 odd ones deleted.
			for (int id = 9301; id < 9341; id++)
			{
				_peer.SendHandled(_app, new SendMessageToUnitSegment { MessageId = id, Message = "Stop " + id, Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue }, MCCPacketType.Message_Received);
				DriverMessage message = jobs.Messages.Single(m => m.MessageId == id);
				// The row id is set once the message is stored; the change waits for it so it acts
				// on that row.
				Assert.True(SpinWait.SpinUntil(() => message.Id > 0, 3000), "message not stored");
				if (id % 2 == 0)
					message.SetMessageRead();
				else
					jobs.DeleteDriverMessage(message);
			}
			Func<List<DriverMessage>> rows = () => Database.GetConnection(CancellationToken.None).Table<DriverMessage>().Where(d => d.MessageId >= 9301 && d.MessageId < 9341).ToListAsync().Result;
			Assert.True(SpinWait.SpinUntil(() => rows().Count(d => d.IsRead) == 20, 3000), "read flags not stored");
			// Every remaining row is an even id marked read, so no deleted message was stored
			// again.
			Assert.All(rows(), d => Assert.True(d.MessageId % 2 == 0 && d.IsRead));
		}

		[Fact]
		public void TheMccsLogRequestIsAnsweredWithTheLog()
		{
			// The logger's file names are swapped for a temp file and put back in finally.
			string log = Path.GetTempFileName(), oldLog = Transport.Mobile.Logistics.Logger.FileName, oldCopy = Transport.Mobile.Logistics.Logger.FileNameCopy;
			File.WriteAllText(log, "unit log\n");
			Transport.Mobile.Logistics.Logger.FileName = log;
			Transport.Mobile.Logistics.Logger.FileNameCopy = log + ".copy";
			try
			{
				// Only the result for MccPendingEnd counts.
				var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.PreDefinedFunctionResult, s => new PreDefinedFunctionResultSegment(s).Function == PredefinedFunction.MccPendingEnd);
				_peer.Send(MccPeer.Logistics, new PreDefinedFunctionSegment { Function = PredefinedFunction.MccPendingEnd, Start = true, Parameters = new byte[4] });
				SegmentLayer result = sent();
				Assert.NotNull(result);
				// The result is a zip whose Log.txt holds the log file's text.
				using (var zip = new ZipArchive(new MemoryStream(new PreDefinedFunctionResultSegment(result).Result)))
				using (var entry = new StreamReader(zip.GetEntry("Log.txt").Open()))
					Assert.Equal("unit log\n", entry.ReadToEnd());
			}
			finally
			{
				Transport.Mobile.Logistics.Logger.FileName = oldLog;
				Transport.Mobile.Logistics.Logger.FileNameCopy = oldCopy;
				File.Delete(log);
			}
		}
	}
}
