/*
 * Runs the monitor from the console, in demo mode when no argument is given and otherwise on the
 * named serial port, printing the board's version lines after a successful Init. The handlers are
 * attached before StartMonitoring. Pressing Enter stops monitoring and closes the port.
 */
using System;
using BrireNex.ArduinoDccMonitor;

namespace BrireNex.ArduinoDccMonitor.Example
{
	/// <summary>
	/// Exemple : sans argument mode démo, sinon le port série de la carte (par exemple /dev/ttyACM0)
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			ArduinoDccMonitorDevice device = new ArduinoDccMonitorDevice();

			if (args.Length == 0)
				device.InitDemoDebugMode();
			else
			{
				device.PortName = args[0];
				Int64 err = device.Init();
				if (err != ArduinoDccMonitorDevice.NO_ERR)
				{
					Console.WriteLine("Erreur {0} : {1}", err, device.GetErrMsg(err));
					// Close runs even after a failed Init, its result is ignored, and the process
					// exits with 1.
					device.Close();
					return 1;
				}
				foreach (string version in device.ListVersions)
					Console.WriteLine(version);
			}

			device.MonitorReportReady += (sender, e) =>
			{
				Console.WriteLine("Préambule le plus long : {0}", e.DccMonitorReport.LongestPreamble);
				// Fixed column widths keep the packets aligned; the negative widths left-align the
				// text columns.
				foreach (DccPacket packet in e.DccMonitorReport.ListDccPacket)
					Console.WriteLine("{0,5} {1,-45} {2,-10} {3,5} {4,-22} {5} {6}", packet.Occurrence, packet.RawPacket,
						packet.AddressType, packet.Address, packet.InstructionType, packet.InstructionInfo, packet.IsValid ? "valide" : "NON VALIDE");
			};
			device.NewError += (sender, e) =>
				Console.WriteLine("Erreur {0} : {1} {2}", e.ErrorCode, device.GetErrMsg(e.ErrorCode), e.Details);

			device.StartMonitoring();
			Console.WriteLine("Entrée pour arrêter");
			Console.ReadLine();

			device.StopMonitoring();
			device.Close();
			return 0;
		}
	}
}
