using System;

namespace BrireNex.ArduinoDccMonitor
{
	/// <summary>
	/// Classe pour retourner une erreur
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>
		/// The code is one of the driver's constants or a serial port code.
		/// </summary>
		public Int64 ErrorCode;
		public string Details;

		public ErrorEventArgs(Int64 errCode, string details)
		{
			this.ErrorCode = errCode;
			this.Details = details;
		}
	}

	/// <summary>
	/// clase pour retourner le compte rendu d'analyse de trame dcc
	/// </summary>
	public class MonitorReportEventArgs : EventArgs
	{
		/// <summary>
		/// The report may be a partial one from a failed parse in demo mode.
		/// </summary>
		public DccMonitorReport DccMonitorReport;

		public MonitorReportEventArgs(DccMonitorReport report)
		{
			this.DccMonitorReport = report;
		}
	}
}
