using System;
using System.Collections.Generic;
using System.Threading;

namespace BrireNex.ArduinoDccMonitor
{
	/// <summary>
	/// Event handler lorsqu'on reçoit un compte rendu de monitoring
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void MonitorReportEventHandler(Object sender, MonitorReportEventArgs e);

	/// <summary>
	/// Pilote du moniteur DCC embarqué sur une carte Arduino
	/// </summary>
	public class ArduinoDccMonitorDevice : SerialPortDevice
	{
		#region tags à reconnaître lors du scan du port série

		/// <summary>
		/// Each tag must match a whole line exactly, after splitting on CRLF, for the scans below
		/// to find it.
		/// </summary>
		private const string ARD_LIST_BEGIN		= "[PacketListBegin]";
		private const string ARD_LIST_END		= "[PacketListEnd]";
		private const string ARD_VERSION_BEGIN	= "[ArduinoVersionBegin]";
		private const string ARD_VERSION_END	= "[ArduinoVersionEnd]";
		private const string ARD_ERR_BEGIN		= "[ErrorListBegin]";
		private const string ARD_ERR_END		= "[ErrorListEnd]";

		#endregion

		/// <summary>
		/// The version block passes if any one of its lines contains this text.
		/// </summary>
		private const string ARD_PROG_NAME		= "DCC Monitor";			// Programme embarqué dans la carte Arduino

		/// <summary>
		/// Only the second field after splitting is read, so "blabla : 99" yields a longest
		/// preamble of 99 once spaces are removed.
		/// </summary>
		private const string DATA_SEP			= ":";						// Premier niveau de découpage de la trame
		private const string LINE_SEP			= "\r\n";					// Découpage du message en lignes

		#region codes retour spécifiques à cette classe

		/// <summary>
		/// Erreur de l'un des threads
		/// </summary>
		public const Int64 ERR_THREAD_LOOP			= -101;

		/// <summary>
		/// Impossible de décoder le message
		/// </summary>
		public const Int64 ERR_DECODE_MSG			= -102;

		/// <summary>
		/// Impossible de trouver le début de la liste des trames
		/// </summary>
		public const Int64 ERR_BEGIN_LIST_NOT_FOUND	= -103;

		/// <summary>
		/// Carte Arduino non trouvée
		/// </summary>
		public const Int64 ERR_INIT_ARDUINO			= -400;

		/// <summary>
		/// Programme embarqué non conforme
		/// </summary>
		public const Int64 ERR_INIT_ARDUINO_PROG	= -401;

		#endregion

		#region Champs

		/// <summary>
		/// Versions logiciels embarqué sur la carte Arduino
		/// </summary>
		private List<string> _listArduinoVersions;

		/// <summary>
		/// Reflet du fonctionnement du thread d'écoute
		/// </summary>
		volatile private bool _bMonitoringON;

		/// <summary>
		/// Thread de scrutation du moniteur
		/// </summary>
		private Thread _threadMonitoring;

		/// <summary>
		/// Utilisation d'un thread debug
		/// </summary>
		private bool _bDebugDemoThread;

		#endregion

		#region constructeur

		/// <summary>
		/// Constructeur
		/// </summary>
		public ArduinoDccMonitorDevice()
		{
			_listArduinoVersions			= new List<string>();

			_bMonitoringON					= false;
			_bDebugDemoThread				= false;
		}
		#endregion

		#region evennements

		/// <summary>
		/// Evennement nouvelle erreur
		/// </summary>
		public event EventHandler<ErrorEventArgs> NewError;

		/// <summary>
		/// Evennement compte rendu reception
		/// </summary>
		public event MonitorReportEventHandler MonitorReportReady;

		#endregion

		#region déclenchement des évennements

		/// <summary>
		/// Déclencher un évenement erreur
		/// </summary>
		/// <param name="errCode">Code adéquat</param>
		/// <param name="details">Précision</param>
		void FireErrorEvent(Int64 errCode, string details)
		{
			if (NewError != null)
				NewError(this, new ErrorEventArgs(errCode, details));
		}

		/// <summary>
		/// Déclencher un évenement réception d'un compte rendu de monitoring
		/// </summary>
		/// <param name="report">objet compte rendu</param>
		void FireMonitorReportEvent(DccMonitorReport report)
		{
			if (MonitorReportReady != null)
				MonitorReportReady(this, new MonitorReportEventArgs(report));
		}

		#endregion

		#region méthodes privées

		/// <summary>
		/// Créer un compte-rendu depuis un des messages de l'Arduino
		/// </summary>
		/// <param name="message">message</param>
		/// <param name="report">compte rendu créé dans la foulée</param>
		/// <returns>false en cas d'erreur</returns>
		bool ExtractRawPacketListFromMessage(string message, out DccMonitorReport report)
		{
			// The report is created before any parsing, so callers always get a non-null report,
			// even when false is returned.
			report						= new DccMonitorReport();
			report.ListDccPacket		= new List<DccPacket>();

			try
			{
				byte[] bytes;
				int number;
				int i;
				int errorIndex, errorCounter;

				// découper le message par ligne
				string[] lines = message.Split(new string[] { LINE_SEP }, StringSplitOptions.RemoveEmptyEntries);

				// le message n'a pas pu être découpé correctement
				if (lines.Length == 0)
				{
					FireErrorEvent(ERR_DECODE_MSG, "Le message récupéré ne contient aucune donnée exploitable.");
					return false;
				}

				// première ligne : longest preamble
				if (!lines[0].Contains(DATA_SEP))
					FireErrorEvent(ERR_DECODE_MSG, string.Format("Préambule le plus long impossible à décoder [{0}]", lines[0]));
				else
				{
					string[] datas = lines[0].Split(new string[] { DATA_SEP }, StringSplitOptions.RemoveEmptyEntries);
					// A first line with the separator but nothing after it makes datas[1] throw,
					// and the outer catch turns that into ERR_DECODE_MSG.
					report.LongestPreamble = Convert.ToInt32(datas[1].Replace(" ", ""));
				}

				// **** ** **** ** **** ** find Error List ** **** ** **** **** ****

				for (i = 0 ; i < lines.Length && lines[i] != ARD_ERR_BEGIN ; i++) { }
				// The error block is optional: when its begin tag is missing, no counters are
				// added and parsing goes on.
				if (i < lines.Length && lines[i] == ARD_ERR_BEGIN)
				{
					i++;
					for ( ; i < lines.Length && lines[i] != ARD_ERR_END ; i++)
					{
						// for each error line, add an entry in the monitorreport
						ExtractErrorInformationFromLine(lines[i], out errorIndex, out errorCounter);
						// Duplicate error indices throw from Dictionary.Add and abort the whole
						// message. Malformed lines come back as index 0, so a second malformed
						// line also collides.
						report.AddErrorCounter(errorIndex, errorCounter);
					}
				}

				// **** ** **** ** **** ** find the Begin List  ** **** ** **** **** ****

				for (i = 0 ; i < lines.Length && lines[i] != ARD_LIST_BEGIN ; i++) { }

				// début de la liste des packets non trouvée
				if (i >= lines.Length || lines[i] != ARD_LIST_BEGIN)
				{
					// Without a packet list the message is rejected, even if the preamble and
					// error counters were decoded.
					FireErrorEvent(ERR_BEGIN_LIST_NOT_FOUND, null);
					return false;
				}

				// avancer au premier packet à afficher 
				i++;

				// **** ** **** ** **** ** FOR EACH PACKET ** **** ** **** **** ****

				//for each line contains information
				while(i < lines.Length && lines[i] != ARD_LIST_END)
				{
					// récupérer les informations
					ExtractRawPacketFromLine(lines[i], out bytes, out number);

					// for each raw packet, converted it in Dcc Packet
					report.ListDccPacket.Add(new DccPacket(bytes, number));
					
					// ligne suivante
					i++;
				}

				// tout s'est bien passé
				return true;
			}
			// une erreur est survenue lors de l'extraction
			catch (Exception e)
			{
				// Exceptions from the line helpers land here, so one bad packet line discards the
				// whole report.
				FireErrorEvent(ERR_DECODE_MSG, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Extraire la trame brute depuis une ligne du moniteur
		/// </summary>
		/// <param name="message">line message</param>
		/// <param name="bytes">raw packet</param>
		/// <param name="number">number of occurrences</param>
		void ExtractRawPacketFromLine(string message, out byte[] bytes, out int number)
		{
			try
			{
				// liste des bytes
				List<Byte> data = new List<Byte>();

				// diviser la trame selon la séparation entre chaque byte
				string[] words = message.Split(new string[] { " "}, StringSplitOptions.RemoveEmptyEntries);

				// 1er mot, c'est le nombre d'occurrences
				number = Convert.ToInt32(words[0]);
			
				for (int i = 1 ; i < words.Length ; i++)
				{
					// Each byte field is read as base 2, for example "01000101" gives 0x45. A
					// field over eight digits throws OverflowException.
					data.Add(Convert.ToByte(words[i], 2));
				}

				// créer la trame brute (en byte)
				bytes = new byte[data.Count];
				data.CopyTo(bytes);
			}
			// une erreur est survenue lors de l'extraction
			catch (Exception e)
			{
				// The offending line is added to the message so the error event shows what failed.
				throw new Exception(string.Format("Trame brute non valide : [{0}]. {1}", message, e.Message));
			}
		}

		/// <summary>
		/// Décoder une ligne d'erreur reçue depuis l'Arduino
		/// </summary>
		/// <param name="message">chaine comportant les éléments récupérés sur le moniteur Arduino</param>
		/// <param name="errorIndex">identifiant d'erreur</param>
		/// <param name="errorCounter">nombre d'erreurs comptées</param>
		void ExtractErrorInformationFromLine(string message, out int errorIndex, out int errorCounter)
		{
			try
			{
				// diviser la ligne selon la séparation entre chaque informations
				string[] words = message.Split(new string[] { " "}, StringSplitOptions.RemoveEmptyEntries);

				// A line without both an index and a count comes back as index 0, count 0.
				if (words.Length < 2 || !int.TryParse(words[0], out errorIndex) || !int.TryParse(words[1], out errorCounter))
					{ errorIndex = 0 ; errorCounter = 0; }
			}
			// une erreur est survenue lors de l'extraction
			catch (Exception e)
			{
				throw new Exception(string.Format("Ligne non valide : [{0}]. {1}", message, e.Message));
			}
		}

		/// <summary>
		/// vérifier si la carte Arduino est correctement branchée
		/// </summary>
		/// <param name="msgReceived">message récupéré sur l'Arduino via série</param>
		/// <returns>zero si tout est OK, sinon code erreur</returns>
		long CheckDeviceAndArduinoVersion(string msgReceived)
		{
			// découper le message par ligne
			string[] lines = msgReceived.Split(new string[] { LINE_SEP}, StringSplitOptions.RemoveEmptyEntries);
			// A reply of fewer than two non-empty lines cannot hold both a version tag and a
			// program line.
			if (lines.Length < 2)
				return ERR_INIT_ARDUINO; 
			
			// avancer au départ des versions
			int i = 0;
			for ( ; i < lines.Length && lines[i] != ARD_VERSION_BEGIN ; i++) { }

			// début de bloc non trouvé!
			if (i >= lines.Length || lines[i] != ARD_VERSION_BEGIN)
				return ERR_INIT_ARDUINO; 

			i++;
			// vérifier que l'appli utilisée
			bool bOK = false;
			for ( ; i < lines.Length && lines[i] != ARD_VERSION_END ; i++)
			{
				// The scan does not stop at the first match, so every line in the block is
				// recorded as a version.
				bOK |= lines[i].Contains(ARD_PROG_NAME);
				// Versions are appended on every check and never cleared, so calling Init twice
				// lists them twice.
				_listArduinoVersions.Add(lines[i]);
			}
		
			if (bOK)
				return NO_ERR;
			else
				return ERR_INIT_ARDUINO_PROG; 
		}
		
		/// <summary>
		/// Lire les données reçues depuis l'Arduino pendant le monitoring
		/// le message est terminé par \r\n
		/// </summary>
		/// <param name="msgReceived">message qui sera reçu</param>
		/// <returns>zéro si tout est OK</returns>
		long ReadNextMessageMonitoring(out string msgReceived)
		{
			// The empty string is what callers get when monitoring stops while waiting.
			msgReceived = "";

			try
			{
				// vider la mémoire tampon
				_serialPort.DiscardInBuffer();

				// attendre le début de la transmission
				while (_bMonitoringON && _serialPort.BytesToRead == 0)
					Thread.Sleep(10);

				// monitoring arrêté pendant l'attente : ok!
				if (!_bMonitoringON)
					return NO_ERR;

				// attendre la fin de la transmission
				int lastXferSize;
				// The message counts as complete once BytesToRead stays the same over a 100 ms
				// interval, so each message costs at least one 100 ms poll.
				do
				{
					lastXferSize = _serialPort.BytesToRead;
					Thread.Sleep(100);
				}
				while (lastXferSize != _serialPort.BytesToRead && _bMonitoringON);

				// monitoring arrêté pendant l'attente : ok!
				if (!_bMonitoringON)
					return NO_ERR;

				// récupérer le message
				return PortRead(out msgReceived);
			}
			// une erreur est survenue : enregistrer
			catch (Exception)
			{
				// Any serial exception, including a closed port, is reported as a decoding error.
				return ERR_DECODE_MSG;
			}
		}


		/// <summary>
		/// Lire les données reçues depuis l'Arduino
		/// Le message reçu se termine par "\r\n" ou le port série renvoi un timeout
		/// </summary>
		/// <param name="msgReceived">message qui sera reçu</param>
		/// <returns>zéro si tout est OK</returns>
		long ReadMessage(out string msgReceived, int timeOut)
		{
			// timeout du port série
			if (PortReadMessage(out msgReceived, timeOut) == ERR_PORT_TIMEOUT)
				return ERR_DECODE_MSG;
			else
				return NO_ERR;
		}

		/// <summary>
		/// Thread d'écoute principal version debug/démo
		/// </summary>
		private void MonitoringDebugDemoThread()
		{
			try
			{
				do
				{
					string message;
					DccMonitorReport report;
					// A new Random each loop is seeded from the clock, and one second between
					// loops is enough to vary the values.
					Random random = new Random();

					message = "blabla : 99\r\n";
					// création d'un rapport d'erreur test
					message += "[ErrorListBegin]\r\n";
					// Error indices 100 to 106 are unique, so AddErrorCounter never sees a
					// duplicate in demo mode.
					message += string.Format("100 {0}\r\n", random.Next(3));
					message += string.Format("101 {0}\r\n", random.Next(3));
					message += string.Format("102 {0}\r\n", random.Next(3));
					message += string.Format("103 {0}\r\n", random.Next(3));
					message += string.Format("104 {0}\r\n", random.Next(3));
					message += string.Format("105 {0}\r\n", random.Next(3));
					message += string.Format("106 {0}\r\n", random.Next(3));
					message += "[ErrorListEnd]\r\n";
					// création de trames démo
					message += "[PacketListBegin]\r\n";
					message += "99 01000101 01100010 00100111\r\n";
					message += "99 01000101 01110010 00110111\r\n";
					message += "99 01000101 01100011 00100110\r\n";
					message += "99 01000101 01110011 00110110\r\n";
					message += "99 01000101 01100100 00100001\r\n";
					message += "99 01000101 01110100 00110001\r\n";
					message += "99 01000101 01101111 00101010\r\n";
					// The demo lines use the same "count byte byte ..." format that
					// ExtractRawPacketFromLine expects.
					message += "99 01000101 01111111 00111010\r\n";	// double check digit
					message += "66 10000110 11110101 00000000\r\n";	// accessoire 04 ON
					message += "65 10000111 10101011 00000000\r\n";	// accessoire 04 OFF
					message += "64 10000111 00100101 00000011 00000000\r\n";	// accessoire 04 STOP 
					message += "3 00000000 00000000 00000000\r\n";	// reset packet
					message += "10 11111111 00000000 11111111\r\n";	// idle packet
					message += "12 00000011 01100110 00000000\r\n";	// loco 819 mode 128 steps avant 42
					// pour faire foisonner
					if (random.Next(10) == 0)
						message += "5 00001010 01001110 00000000\r\n";	// loco 10 mode 128 steps avant 78
					if (random.Next(10) == 0)
						message += "30 00011010 01001110 00000000\r\n";	// loco 26 mode 128 steps avant 78

					// deconstruct it
					ExtractRawPacketListFromMessage(message, out report);
					// The report is raised even when extraction failed, because the return value
					// is ignored here.
					FireMonitorReportEvent(report);

					// le thread dort pendant un certain temps
					Thread.Sleep(1000);
				}
				while (_bMonitoringON);
			}
			catch (Exception e)
			{
				// Clearing the flag lets StartMonitoring create a new thread after a crash.
				FireErrorEvent(ERR_THREAD_LOOP, e.Message);
				_bMonitoringON		= false;
			}		
		}

		// thread principal
		private void MonitoringThread()
		{
			try
			{
				do
				{
					long err;
					string res;
					DccMonitorReport report;

					// read from port, if the port send
					err = ReadNextMessageMonitoring(out res);
					// A read error (port closed or lost) is reported once and ends the loop, which
					// StartMonitoring can then start again.
					if (err != NO_ERR)
					{
						FireErrorEvent(err, "ReadNextMessageMonitoring ERROR : impossible de récupérer un message Arduino");
						_bMonitoringON		= false;
					}
					else
					{
						// deconstruct it
						if (_bMonitoringON && ExtractRawPacketListFromMessage(res, out report))
							FireMonitorReportEvent(report);
					}
				}
				while (_bMonitoringON);
			}
			catch (Exception e)
			{
				// Any unhandled exception ends the thread, and it is reported once.
				FireErrorEvent(ERR_THREAD_LOOP, e.Message);
				_bMonitoringON		= false;
			}		
		}

		#endregion

		#region methodes protégées

		/// <summary>
		/// Dictionary.Add throws if the base already registers any of these codes, so the codes
		/// must stay distinct from the base ones.
		/// </summary>
		protected override void InitErrMsg()
		{
			base.InitErrMsg();

			_dicErrMsg.Add(ERR_DECODE_MSG, "Erreur décodage message Arduino");
			_dicErrMsg.Add(ERR_BEGIN_LIST_NOT_FOUND, "Liste des trames introuvable dans le message");
			_dicErrMsg.Add(ERR_THREAD_LOOP, "Erreur thread d'écoute principal");
			_dicErrMsg.Add(ERR_INIT_ARDUINO, "Carte non reconnue !");
			_dicErrMsg.Add(ERR_INIT_ARDUINO_PROG, "Programme embarqué non reconnu !");
		}
		#endregion

		#region implementation des methodes de Driver

		/// <summary>
		/// initialiser l'appareil
		/// </summary>
		/// <returns>0 si ok, code erreur sinon</returns>
		public override Int64 Init()
		{
			// initialisation du port série, pour un arduino !
			_serialPort.BaudRate = 115200;
			// The port settings must be set before base.Init opens the port.
			_serialPort.StopBits = System.IO.Ports.StopBits.One;
			_serialPort.Parity = System.IO.Ports.Parity.None;
			_serialPort.DataBits = 8;

			// ouvrir la communication
			Int64 err;
			err = base.Init();
			// When the port cannot be opened, the version check is skipped.
			if (err != NO_ERR)
				return err;

			// envoyer commande politesse
			base.PortWrite("?");

			// lire réponse
			string res;
			// The board has 300 ms to answer the query. A timeout returns ERR_DECODE_MSG rather
			// than the port code.
			err = ReadMessage(out res, 300);
			if (err != NO_ERR)
				return err;

			// dans la réponse, vérifier que l'arduino correspond au device voulu
			return CheckDeviceAndArduinoVersion(res);
		}

		/// <summary>
		/// initialiser en mode debug simulé (pas de liaison vers un Arduino réel)
		/// </summary>
		/// <returns>0</returns>
		public Int64 InitDemoDebugMode()
		{
			// Demo mode needs no open port: StartMonitoring skips the IsOpen check when this flag
			// is set.
			_bDebugDemoThread		= true;
			return NO_ERR;
		}

		/// <summary>
		/// fermer la liaison
		/// </summary>
		/// <returns>0 si ok, code erreur sinon</returns>
		public override Int64 Close()
		{
			return base.Close();
		}

		#endregion

		#region méthodes publiques

		/// <summary>
		/// Démarrer le thread de monitoring, le port série doit être ouvert
		/// </summary>
		public void StartMonitoring()
		{
			// The flag is set before the thread starts, so its first read does not see false and
			// end the loop at once.
			if (_bDebugDemoThread)
			{
				// monitoring déjà existant ??
				if (_bMonitoringON)
					return;

				// le booléen de fonctionnement du thread
				_bMonitoringON					= true;

				// le thread n'existe pas encore : on le crée
				_threadMonitoring				= new Thread(MonitoringDebugDemoThread);
				// Background threads do not keep the process alive after the main thread exits.
				_threadMonitoring.Name			= "DrvArduinoDccMonitor DEBUG DEMO Main Thread";
				_threadMonitoring.IsBackground	= true;
				_threadMonitoring.Start();
			}
			else
			{
				// monitoring déjà existant ??, ou le port série n'est pas ouvert ?
				if (_bMonitoringON || !_serialPort.IsOpen)
					return;

				// le booléen de fonctionnement du thread
				_bMonitoringON					= true;

				// le thread n'existe pas encore : on le crée
				_threadMonitoring				= new Thread(MonitoringThread);
				_threadMonitoring.Name			= "DrvArduinoDccMonitor Main Thread";
				_threadMonitoring.IsBackground	= true;
				_threadMonitoring.Start();
			}
		}

		/// <summary>
		/// Demander l'arrêt du thread de monitoring
		/// </summary>
		public void StopMonitoring()
		{
			// Stopping only clears the flag. The thread ends after its current read or sleep, and
			// it is not joined.
			_bMonitoringON					= false;
		}

		#endregion

		#region propriétés

		/// <summary>
		/// Liste des version des logiciels embarqués sur l'Arduino (DccMonitor et Arduino)
		/// </summary>
		public List<string> ListVersions { get { return _listArduinoVersions; } }

		#endregion
	}
}
