// STAND-IN : ce programme n'est pas la carte Arduino "DCC Monitor", c'en est un simple remplaçant
// sur un pseudo-terminal, pour faire tourner Init, le monitoring et Close sans carte.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BrireNex.ArduinoDccMonitor.StandIn
{
	/// <summary>
	/// Remplaçant de la carte : répond à chaque "?" par le texte de version, puis envoie le compte rendu chaque seconde
	/// </summary>
	public class ArduinoStandIn
	{
		#region libc

		private const int O_RDWR			= 0x0002;
		private const int O_NOCTTY			= 0x0100;
		private const int O_NONBLOCK		= 0x0800;

		[DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
		[DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)] private static extern int close(int fd);

		#endregion

		#region Champs

		private readonly byte[] _version;
		private readonly byte[] _report;
		private int _fdMaster;
		private volatile bool _bRunning;
		private Thread _thread;

		#endregion

		/// <summary>
		/// Constructeur : ouvre le pseudo-terminal
		/// </summary>
		/// <param name="versionFile">réponse à "?" (vide : carte muette)</param>
		/// <param name="reportFile">compte rendu envoyé chaque seconde</param>
		public ArduinoStandIn(string versionFile, string reportFile)
		{
			_version	= ToCrLf(File.ReadAllText(versionFile));
			_report		= ToCrLf(File.ReadAllText(reportFile));

			_fdMaster	= posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
			if (_fdMaster < 0 || grantpt(_fdMaster) != 0 || unlockpt(_fdMaster) != 0)
				throw new IOException("pseudo-terminal indisponible, errno " + Marshal.GetLastWin32Error());
			PortName	= Marshal.PtrToStringAnsi(ptsname(_fdMaster));
		}

		/// <summary>
		/// Chemin du port côté pilote (/dev/pts/N)
		/// </summary>
		public string PortName { get; }

		/// <summary>
		/// Lignes terminées par CRLF quelle que soit la fin de ligne du fichier
		/// </summary>
		private static byte[] ToCrLf(string text)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string line in text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
				sb.Append(line).Append("\r\n");
			return Encoding.ASCII.GetBytes(sb.ToString());
		}

		/// <summary>
		/// Démarrer la carte dans un thread de fond
		/// </summary>
		public void Start()
		{
			_bRunning				= true;
			_thread					= new Thread(Run);
			_thread.IsBackground	= true;
			_thread.Start();
		}

		/// <summary>
		/// Arrêter la carte et fermer le pseudo-terminal
		/// </summary>
		public void Stop()
		{
			_bRunning = false;
			_thread?.Join();
			close(_fdMaster);
		}

		/// <summary>
		/// Boucle de la carte : rien n'est écrit avant le premier "?"
		/// </summary>
		private void Run()
		{
			byte[] buffer	= new byte[256];
			Stopwatch asked	= null;
			long nextReport	= 1000;

			while (_bRunning)
			{
				// sans pilote ouvert, read échoue (EIO ou EAGAIN) : on réessaie plus tard
				long n = (long)read(_fdMaster, buffer, (IntPtr)buffer.Length);
				for (long i = 0 ; i < n ; i++)
				{
					if (buffer[i] != '?' || _version.Length == 0)
						continue;
					Send(_version);
					asked ??= Stopwatch.StartNew();
				}

				if (asked != null && asked.ElapsedMilliseconds >= nextReport)
				{
					Send(_report);
					nextReport += 1000;
				}
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Envoyer un texte au pilote ; perdu si personne n'écoute
		/// </summary>
		private void Send(byte[] data)
		{
			write(_fdMaster, data, (IntPtr)data.Length);
		}

		/// <summary>
		/// Lancement : ArduinoStandIn fichierVersion fichierCompteRendu
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage : ArduinoStandIn <fichier version> <fichier compte rendu>");
				Environment.Exit(2);
			}

			ArduinoStandIn board = new ArduinoStandIn(args[0], args[1]);
			Console.WriteLine(board.PortName);
			board.Start();
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
