/*
 * Exercises ArduinoDccMonitorDevice end to end against ArduinoStandIn, a pseudo-terminal that
 * writes nothing until it reads a "?". It then sends its version text for every "?" and its report
 * text once a second. Event handlers push reports and error codes into queues, so each test waits
 * on TryTake timeouts. The tests cover demo mode, Init against a good, foreign, malformed or
 * silent board, a missing port, report decoding, stopping, closing while running and undecodable
 * reports.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using BrireNex.ArduinoDccMonitor;
using BrireNex.ArduinoDccMonitor.StandIn;
using Xunit;

namespace BrireNex.ArduinoDccMonitor.Tests
{
	public class ArduinoDccMonitorDeviceTests
	{
		/// <summary>
		/// ArduinoStandIn ends each line of these texts with CRLF when it loads them and drops
		/// blank lines.
		/// </summary>
		private const string VERSION = "[ArduinoVersionBegin]\nDCC Monitor 1.2\nArduino 1.8.19\n[ArduinoVersionEnd]\n";
		/// <summary>
		/// The error list pairs read as counter 1 = 0 and counter 2 = 3, which the monitoring test
		/// checks through GetErrorCounter.
		/// </summary>
		private const string ERRORS = "Longest preamble : 21\n[ErrorListBegin]\n1 0\n2 3\n[ErrorListEnd]\n";
		/// <summary>
		/// Each line gives an occurrence count and then the bytes in binary. These are 45 62 27
		/// (short address 69), seen 120 times, and C3 33 3F CF 00 (long address 819), seen 35
		/// times, the same bytes DccPacketTests uses.
		/// </summary>
		private const string PACKETS = "[PacketListBegin]\n120 01000101 01100010 00100111\n35 11000011 00110011 00111111 11001111 00000000\n[PacketListEnd]\n";

		/// <summary>
		/// Démarrer le stand-in de la carte avec ces textes écrits dans ses deux fichiers
		/// </summary>
		private static ArduinoStandIn StartBoard(string version, string report)
		{
			// GetTempFileName creates each file empty, and WriteAllText then replaces its content.
			string versionFile = Path.GetTempFileName(), reportFile = Path.GetTempFileName();
			File.WriteAllText(versionFile, version);
			File.WriteAllText(reportFile, report);
			// The constructor reads both files immediately, so they must be written first. It
			// throws IOException if no pseudo-terminal can be opened.
			ArduinoStandIn board = new ArduinoStandIn(versionFile, reportFile);
			board.Start();
			return board;
		}

		/// <summary>
		/// Abonner une file aux comptes rendus et une autre aux erreurs du pilote
		/// </summary>
		private static ArduinoDccMonitorDevice Listen(ArduinoDccMonitorDevice device, BlockingCollection<DccMonitorReport> reports, BlockingCollection<Int64> errors)
		{
			// A BlockingCollection lets the test block on TryTake with a timeout, whichever thread
			// raises the event.
			device.MonitorReportReady += (sender, e) => reports.Add(e.DccMonitorReport);
			device.NewError += (sender, e) => errors.Add(e.ErrorCode);
			return device;
		}

		[Fact]
		public void DemoMode_RaisesDecodedReports()
		{
			BlockingCollection<DccMonitorReport> reports = new BlockingCollection<DccMonitorReport>();
			ArduinoDccMonitorDevice device = Listen(new ArduinoDccMonitorDevice(), reports, new BlockingCollection<Int64>());

			// Demo mode is used without any PortName, and its first report must decode to the
			// values asserted below.
			device.InitDemoDebugMode();
			device.StartMonitoring();
			// A false result means no report arrived within 3000 ms.
			Assert.True(reports.TryTake(out DccMonitorReport report, 3000));
			device.StopMonitoring();

			Assert.Equal(99, report.LongestPreamble);
			DccPacket first = report.ListDccPacket[0];
			Assert.Equal(99, first.Occurrence);
			Assert.Equal(AddressType.Locomotive, first.AddressType);
			Assert.Equal(69, first.Address);
			Assert.Equal(InstructionType.SpeedDirectionForward, first.InstructionType);
			Assert.Equal("1", first.InstructionInfo);
		}

		[Fact]
		public void Init_ReadsTheBoardVersions()
		{
			ArduinoStandIn board = StartBoard(VERSION, ERRORS + PACKETS);
			ArduinoDccMonitorDevice device = new ArduinoDccMonitorDevice { PortName = board.PortName };

			Assert.Equal(ArduinoDccMonitorDevice.NO_ERR, device.Init());
			// Only the lines between the version markers are expected, in their order.
			Assert.Equal(new[] { "DCC Monitor 1.2", "Arduino 1.8.19" }, device.ListVersions);

			device.Close();
			board.Stop();
		}

		/// <summary>
		/// A foreign program line, missing markers or an empty version file (ArduinoStandIn then
		/// never answers) each give their own code, and GetErrMsg must return the registered text
		/// for it.
		/// </summary>
		[Theory]
		[InlineData("[ArduinoVersionBegin]\nOther Program 1.0\n[ArduinoVersionEnd]\n", ArduinoDccMonitorDevice.ERR_INIT_ARDUINO_PROG, "Programme embarqué non reconnu !")]
		[InlineData("Hello\nDCC Monitor 1.2\n", ArduinoDccMonitorDevice.ERR_INIT_ARDUINO, "Carte non reconnue !")]
		[InlineData("", ArduinoDccMonitorDevice.ERR_DECODE_MSG, "Erreur décodage message Arduino")]
		public void Init_ReturnsTheCodeOfAWrongOrSilentBoard(string version, Int64 code, string text)
		{
			ArduinoStandIn board = StartBoard(version, ERRORS + PACKETS);
			ArduinoDccMonitorDevice device = new ArduinoDccMonitorDevice { PortName = board.PortName };

			Int64 err = device.Init();

			Assert.Equal(code, err);
			Assert.Equal(text, device.GetErrMsg(err));
			device.Close();
			board.Stop();
		}

		[Fact]
		public void Init_ReturnsTheBaseCode_ForAMissingPort()
		{
			ArduinoDccMonitorDevice device = new ArduinoDccMonitorDevice { PortName = "/dev/no-such-board" };

			// Opening a path that does not exist fails inside the base Init, whose catch returns
			// ERR_PORT_OPEN.
			Assert.Equal(SerialPortDevice.ERR_PORT_OPEN, device.Init());
		}

		[Fact]
		public void Monitoring_RaisesEachReport_UntilStopped_ThenClosesThePort()
		{
			ArduinoStandIn board = StartBoard(VERSION, ERRORS + PACKETS);
			BlockingCollection<DccMonitorReport> reports = new BlockingCollection<DccMonitorReport>();
			ArduinoDccMonitorDevice device = Listen(new ArduinoDccMonitorDevice { PortName = board.PortName }, reports, new BlockingCollection<Int64>());
			Assert.Equal(ArduinoDccMonitorDevice.NO_ERR, device.Init());

			device.StartMonitoring();
			// 5000 ms leaves room for the one-second delay ArduinoStandIn keeps after the first
			// "?" before it sends a report.
			Assert.True(reports.TryTake(out DccMonitorReport report, 5000));

			Assert.Equal(21, report.LongestPreamble);
			Assert.Equal(0, report.GetErrorCounter(1));
			Assert.Equal(3, report.GetErrorCounter(2));
			Assert.Equal(0, report.GetErrorCounter(9));
			Assert.Equal(2, report.ListDccPacket.Count);
			// RawPacket keeps each byte in binary followed by a space, hence the trailing space.
			Assert.Equal("01000101 01100010 00100111 ", report.ListDccPacket[0].RawPacket);
			Assert.Equal(120, report.ListDccPacket[0].Occurrence);
			Assert.Equal(819, report.ListDccPacket[1].Address);
			// 0xCF holds the forward bit and the value 79. Values 0 and 1 are STOP and EMERGENCY
			// STOP, so 79 shows as step 78.
			Assert.Equal("Vitesse 128 pas : [Avant] 78", report.ListDccPacket[1].InstructionInfo);

			device.StopMonitoring();
			// Reports already raised are drained, with up to 300 ms allowed for each. Then 2500 ms
			// of silence is required, longer than two of the board's one-second periods.
			while (reports.TryTake(out _, 300)) { }
			Assert.False(reports.TryTake(out _, 2500));

			// port fermé : le monitoring ne redémarre pas
			Assert.Equal(ArduinoDccMonitorDevice.NO_ERR, device.Close());
			// Once the port is closed, StartMonitoring must raise no report.
			device.StartMonitoring();
			Assert.False(reports.TryTake(out _, 1500));
			board.Stop();
		}

		[Fact]
		public void Close_WhileMonitoring_RaisesOneError_ThenTheLoopEnds()
		{
			ArduinoStandIn board = StartBoard(VERSION, ERRORS + PACKETS);
			BlockingCollection<DccMonitorReport> reports = new BlockingCollection<DccMonitorReport>();
			BlockingCollection<Int64> errors = new BlockingCollection<Int64>();
			ArduinoDccMonitorDevice device = Listen(new ArduinoDccMonitorDevice { PortName = board.PortName }, reports, errors);
			Assert.Equal(ArduinoDccMonitorDevice.NO_ERR, device.Init());
			device.StartMonitoring();
			Assert.True(reports.TryTake(out _, 5000));

			// Exactly one NewError must follow this Close, with none in the next second, so the
			// loop has to end rather than keep failing.
			device.Close();

			Assert.True(errors.TryTake(out _, 2000));
			Assert.False(errors.TryTake(out _, 1000));
			board.Stop();
		}

		[Theory]
		[InlineData(ERRORS, ArduinoDccMonitorDevice.ERR_BEGIN_LIST_NOT_FOUND)]
		[InlineData(ERRORS + "[PacketListBegin]\n12 0100010x 01100010\n[PacketListEnd]\n", ArduinoDccMonitorDevice.ERR_DECODE_MSG)]
		public void Monitoring_RaisesNewError_ForAReportItCannotDecode(string report, Int64 code)
		{
			ArduinoStandIn board = StartBoard(VERSION, report);
			BlockingCollection<DccMonitorReport> reports = new BlockingCollection<DccMonitorReport>();
			BlockingCollection<Int64> errors = new BlockingCollection<Int64>();
			ArduinoDccMonitorDevice device = Listen(new ArduinoDccMonitorDevice { PortName = board.PortName }, reports, errors);
			Assert.Equal(ArduinoDccMonitorDevice.NO_ERR, device.Init());

			device.StartMonitoring();
			Assert.True(errors.TryTake(out Int64 err, 5000));

			Assert.Equal(code, err);
			// An undecodable report raises only NewError and no MonitorReportReady.
			Assert.Equal(0, reports.Count);
			device.StopMonitoring();
			device.Close();
			board.Stop();
		}
	}
}
