using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace BrireNex.ArduinoDccMonitor
{
	/// <summary>
	/// Pilote de base d'un appareil relié par un port série
	/// </summary>
	public class SerialPortDevice
	{
		#region codes retour de la classe de base

		/// <summary>
		/// Pas d'erreur
		/// </summary>
		public const Int64 NO_ERR					= 0;

		/// <summary>
		/// Impossible d'ouvrir le port série
		/// </summary>
		public const Int64 ERR_PORT_OPEN			= -201;

		/// <summary>
		/// Impossible de fermer le port série
		/// </summary>
		public const Int64 ERR_PORT_CLOSE			= -202;

		/// <summary>
		/// Impossible d'écrire sur le port série
		/// </summary>
		public const Int64 ERR_PORT_WRITE			= -203;

		/// <summary>
		/// Impossible de lire le port série
		/// </summary>
		public const Int64 ERR_PORT_READ			= -204;

		/// <summary>
		/// Aucune réponse reçue dans le délai imparti
		/// </summary>
		public const Int64 ERR_PORT_TIMEOUT			= -205;

		#endregion

		/// <summary>
		/// Durée sans nouvel octet après laquelle une réponse est considérée complète (ms)
		/// </summary>
		private const int READ_QUIET_DELAY			= 50;

		#region Champs

		/// <summary>
		/// Port série de l'appareil
		/// </summary>
		protected SerialPort _serialPort;

		/// <summary>
		/// Texte de chaque code erreur
		/// </summary>
		protected Dictionary<Int64, string> _dicErrMsg;

		#endregion

		#region constructeur

		/// <summary>
		/// Constructeur
		/// </summary>
		public SerialPortDevice()
		{
			_serialPort						= new SerialPort();
			_dicErrMsg						= new Dictionary<Int64, string>();

			InitErrMsg();
		}

		#endregion

		#region methodes protégées

		/// <summary>
		/// Enregistrer le texte des codes erreur
		/// </summary>
		protected virtual void InitErrMsg()
		{
			_dicErrMsg.Add(NO_ERR, "Pas d'erreur");
			_dicErrMsg.Add(ERR_PORT_OPEN, "Impossible d'ouvrir le port série");
			_dicErrMsg.Add(ERR_PORT_CLOSE, "Impossible de fermer le port série");
			_dicErrMsg.Add(ERR_PORT_WRITE, "Impossible d'écrire sur le port série");
			_dicErrMsg.Add(ERR_PORT_READ, "Impossible de lire le port série");
			_dicErrMsg.Add(ERR_PORT_TIMEOUT, "Pas de réponse sur le port série (timeout)");
		}

		/// <summary>
		/// Ecrire un texte sur le port série
		/// </summary>
		/// <param name="text">texte à envoyer</param>
		/// <returns>0 si ok, code erreur sinon</returns>
		protected Int64 PortWrite(string text)
		{
			try
			{
				_serialPort.Write(text);
				return NO_ERR;
			}
			catch (Exception)
			{
				return ERR_PORT_WRITE;
			}
		}

		/// <summary>
		/// Lire ce que le port série contient maintenant
		/// </summary>
		/// <param name="message">texte lu</param>
		/// <returns>0 si ok, code erreur sinon</returns>
		protected Int64 PortRead(out string message)
		{
			try
			{
				message = _serialPort.ReadExisting();
				return NO_ERR;
			}
			catch (Exception)
			{
				message = "";
				return ERR_PORT_READ;
			}
		}

		/// <summary>
		/// Attendre la réponse de l'appareil puis la lire en entier, même reçue en plusieurs morceaux
		/// </summary>
		/// <param name="message">réponse lue</param>
		/// <param name="timeOut">attente maximale du début de la réponse (ms)</param>
		/// <returns>0 si ok, ERR_PORT_TIMEOUT si rien n'est arrivé, code erreur sinon</returns>
		protected Int64 PortReadMessage(out string message, int timeOut)
		{
			message = "";

			try
			{
				// attendre le début de la réponse
				Stopwatch watch = Stopwatch.StartNew();
				while (_serialPort.BytesToRead == 0)
				{
					if (watch.ElapsedMilliseconds >= timeOut)
						return ERR_PORT_TIMEOUT;
					Thread.Sleep(10);
				}

				// lire jusqu'à ce que plus rien n'arrive
				do
				{
					message += _serialPort.ReadExisting();
					Thread.Sleep(READ_QUIET_DELAY);
				}
				while (_serialPort.BytesToRead > 0);

				return NO_ERR;
			}
			catch (Exception)
			{
				return ERR_PORT_READ;
			}
		}

		#endregion

		#region méthodes publiques

		/// <summary>
		/// Ouvrir le port série
		/// </summary>
		/// <returns>0 si ok, code erreur sinon</returns>
		public virtual Int64 Init()
		{
			try
			{
				_serialPort.PortName = PortName;
				_serialPort.Open();
				return NO_ERR;
			}
			catch (Exception)
			{
				return ERR_PORT_OPEN;
			}
		}

		/// <summary>
		/// Fermer le port série
		/// </summary>
		/// <returns>0 si ok, code erreur sinon</returns>
		public virtual Int64 Close()
		{
			try
			{
				_serialPort.Close();
				return NO_ERR;
			}
			catch (Exception)
			{
				return ERR_PORT_CLOSE;
			}
		}

		/// <summary>
		/// Texte d'un code erreur
		/// </summary>
		/// <param name="errCode">code erreur</param>
		/// <returns>texte enregistré, chaîne vide si le code est inconnu</returns>
		public string GetErrMsg(Int64 errCode)
		{
			if (!_dicErrMsg.ContainsKey(errCode))
				return "";

			return _dicErrMsg[errCode];
		}

		#endregion

		#region propriétés

		/// <summary>
		/// Nom du port série ouvert par Init (par exemple COM3 ou /dev/ttyACM0)
		/// </summary>
		public string PortName { get; set; }

		#endregion
	}
}
