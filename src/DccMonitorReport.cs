using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

namespace BrireNex.ArduinoDccMonitor
{
	/// <summary>
	/// Enumeration pour les types de trame connus
	/// Ce sont les valeurs comprise entre trait d'union
	/// </summary>
	public enum InstructionType
	{
		/// <summary>0b000 - Packet Decoder and Consist Control</summary>
		DecoderConsistControl = 0,
		/// <summary>0b001 - Packet Advanced Operation</summary>
		AdvancedOperation = 1,
		/// <summary>0b010 - Packet Speed and Direction (011 forward)</summary>
		SpeedDirectionReverse = 2,
		/// <summary>0b011 - Packet Speed and Direction (010 reverse)</summary>
		SpeedDirectionForward = 3,
		/// <summary>0b100 - Packet Function Group One</summary>
		FunctionGroupOne = 4,
		/// <summary>0b101 - 1011 ou 1010 - Packet Function Group Two</summary>
		FunctionGroupTwo = 5,
		/// <summary>0b110 - 11011110 et 11011111 - Packet Function Group Expansion/Extended</summary>
		ExpansionFunction = 6,
		/// <summary>0b111 - Packet Configuration Variable CV Access</summary>
		CVAccess = 7,
		/// <summary>Idle Packet - Packet to Use when Nothing Else to Send</summary>
		SpecialIdle = 100,
		/// <summary>Reset Packet</summary>
		SpecialReset = 101,
		/// <summary>Pour les accessoires direct (trame accessoire 9 bits sans le check digit)</summary>
		AccessoryDecoder9 = 200,
		/// <summary>Pour les accessoires manoeuvres. (trame accessoire 11 bits sans le check digit)</summary>
		AccessoryDecoder11 = 201
	}

	/// <summary>
	/// Enumaration pour les types d'adresses possibles
	/// </summary>
	public enum AddressType
	{
		/// <summary>
		/// Idle is used for packets whose first byte is 255, with address -1.
		/// </summary>
		Locomotive,
		Accessory,
		Broadcast,
		Idle
	}

	/// <summary>
	/// Structure pour les valeurs spéciales sur certains octets d'instructions
	/// </summary>
	public struct SpecialSpeed
	{
		/// <summary>0</summary>
		public static string STOP = "STOP";
		/// <summary>1</summary>
		public static string EMERGENCY_STOP = "EMERGENCY STOP";
	}
	
	/// <summary>
	/// Compte rendu du moniteur DCC
	/// </summary>
	public class DccMonitorReport
	{
		/// <summary>
		/// Keys are unique error indices from the board and values are their counts.
		/// </summary>
		private Dictionary<int, int> _dicoErrorCounter;

		/// <summary>
		/// Constructeur
		/// </summary>
		public DccMonitorReport()
		{
			_dicoErrorCounter						= new Dictionary<int, int>();
			this.ListDccPacket						= new List<DccPacket>();
		}

		/// <summary>
		/// Retourner le compte d'erreur pour l'erreur demandée
		/// </summary>
		/// <param name="errorIndex">index de l'erreur souhaitée</param>
		/// <returns>compte ou zéro si l'index n'existe pas</returns>
		public int GetErrorCounter(int errorIndex)
		{
			if (!_dicoErrorCounter.ContainsKey(errorIndex))
				return 0;

			return _dicoErrorCounter[errorIndex];
		}

		/// <summary>
		/// Ajouter une erreur au dictionnaire des erreurs
		/// </summary>
		/// <param name="errorIndex">index de l'erreur souhaitée</param>
		/// <param name="counter">valeur du compte de l'erreur</param>
		public void AddErrorCounter(int errorIndex, int counter)
		{
			// Add throws on a duplicate index, so a report holds at most one count per index.
			_dicoErrorCounter.Add(errorIndex, counter);
		}

		#region propriétés

		/// <summary>
		/// Le plus long préambule dans les packets trouvés
		/// </summary>
		public int LongestPreamble { get; set; }
		/// <summary>
		/// Liste des packets répertoriés
		/// </summary>
		public List<DccPacket> ListDccPacket { get; set; }

		#endregion
	}
	
	/// <summary>
	/// Classe d'un packet dcc reçu par le DccMonitor de l'Arduino
	/// </summary>
	public class DccPacket
	{
		#region constantes de classe

		// masques pour les bytes du Packet
		private const byte MASK_ADDR_LONG				= 0x3F;			// d0_d5
		/// <summary>
		/// The mask 0x80 tests bit 7 of the second byte, which selects the 9-bit or the 11-bit
		/// accessory form.
		/// </summary>
		private const byte MASK_ADDR_ACCES_TYPE			= 0x80;			// d7
		private const byte MASK_ADDR_ACCES_09_MSB		= 0x70;			// d4_d6
		private const byte MASK_ADDR_ACCES_11_MSB		= 0x76;			// d4_d6 d1_d2
		private const byte MASK_INST_TYPE				= 0xE0;			// 3bits
		/// <summary>
		/// Bits 1 to 3 hold the control operation; bit 0 is read separately as the type.
		/// </summary>
		private const byte MASK_INST_CTRL				= 0x0E;			// 3bits
		private const byte MASK_INST_ADV_OP				= 0x1F;			// 5bits
		private const byte MASK_INST_ADV_SPEED			= 0x7F;			// 7bits
		private const byte MASK_INST_SPEED_MODE			= 0x10;			// d4
		private const byte MASK_INST_SPEED				= 0x0F;			// d0_d3
		private const byte MASK_INST_ACCES_STATE		= 0x08;			// d3
		private const byte MASK_INST_ACCES_FCT			= 0x07;			// d0_d2
		private const byte MASK_INST_ACCES_FCT_EXT		= 0x1F;			// d0_d4
		private const byte MASK_FCT_GRP_1				= 0xE0;			// 3bits
		private const byte MASK_FCT_GRP_2				= 0xF0;			// 4bits

		#endregion
		
		#region membres privés

		private string _rawPacketToString;
		private string _instructionInfo;
		private bool _isValidPacket;

		private int _address;
		private int _numberOccurrence;
		private AddressType _addressType;
		private InstructionType _instructionType;

		#endregion
		
		#region méthodes privées et propriétés

		/// <summary>
		/// Constructeur
		/// </summary>
		/// <param name="bytes">trame en byte</param>
		/// <param name="number">nombre d'occurrence</param>
		public DccPacket(byte[] bytes, int number)
		{
			_instructionInfo	= "";
			_numberOccurrence	= number;
			// The string is built before decoding, so RawPacket is set even when DecodeBytes
			// fails.
			_rawPacketToString	= ConvertBytesToString(bytes);
			_isValidPacket		= DecodeBytes(bytes);
		}

		#region

		/// <summary>
		/// convertir la trame en chaine
		/// </summary>
		/// <param name="bytes">la trame</param>
		/// <returns>chaine décrivant la trame</returns>
		private string ConvertBytesToString(byte[] bytes)
		{
			string res = "";
			foreach (byte b in bytes)
				res += Convert.ToString(b, 2).PadLeft(8, '0') + " ";
			return res;
		}

		/// <summary>
		/// Transformer un byte en BitArray
		/// </summary>
		/// <param name="bytes">la trame</param>
		/// <param name="index">l'index du byte</param>
		/// <returns>le BitArray du byte</returns>
		private BitArray CreateBitArrayFromByte(byte[] bytes, int index)
		{
			// A BitArray built from a byte puts its least significant bit at index 0.
			return new BitArray(new byte[] { bytes[index] });
		}

		/// <summary>
		/// Transformer un byte en BitArray
		/// </summary>
		/// <param name="b">la byte</param>
		/// <returns>le BitArray du byte</returns>
		private BitArray CreateBitArrayFromByte(byte b)
		{
			return new BitArray(new byte[] { b });
		}

		/// <summary>
		/// Convertir un BitArray en int
		/// </summary>
		/// <param name="bitArray">un BitArray</param>
		/// <returns>un nombre</returns>
		private int ConvertBitArrayToInt(BitArray bitArray)
		{
			int[] array = new int[1];
			// BitArray.CopyTo an int array needs no more than 32 bits; 9 or 11 bits fit.
			bitArray.CopyTo(array, 0);
			return array[0];
		}

		#endregion



		/// <summary>
		/// Récupérer le type d'instruction contenu dans l'octet envoyé
		/// </summary>
		/// <param name="byteInst">l'octet encodant l'instruction</param>
		/// <returns>le type d'instruction décodée</returns>
		private InstructionType DecodeInstructionType(byte byteInst)
		{
			// The top three bits select the type, for example 0x65 (0b01100101) gives 3, forward
			// speed.
			return (InstructionType) ((byteInst & MASK_INST_TYPE) >> 5);
		}

		/// <summary>
		/// Décoder l'instruction Control Operation
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>message lisible par un homme</returns>
		private string DecodeInstructionControl(byte byteInst)
		{
			string message = "";
			// For example 0x0F gives op 0b111 and type 1, which is an acknowledgement request.
			int op = (byteInst & MASK_INST_CTRL) >> 1;
			int type = (byteInst & 1);

			if (op == 0b000 && type == 0b0)
				message = "RESET logiciel (mémoire vive)";
			else if (op == 0b000 && type == 0b1)
				message = "RESET matériel (RàZ : CV29, 31 et 32)";
			else if (op == 0b011)
				message = "Gestion des FLAGS décodeur";
			else if (op == 0b101)
				message = "SET adresses étendues (CV29, bit 5)";
			else if (op == 0b111 && type == 0b1)
				message = "Demande acquittement décodeur";
			else
				message = "\"Decoder and Consist Control\" non reconnue";

			return message;
		}

		/// <summary>
		/// Décoder l'instruction Advanced Operation
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>chaine des fonctions activées</returns>
		private string DecodeInstructionAdvancedOperation(byte byteInst, byte byteData)
		{
			string message = "";
			int ope = byteInst & MASK_INST_ADV_OP, speed;

			// vitesse 128 pas
			if (ope == 0b11111)
			{
				message = "Vitesse 128 pas : ";
				// Bit 7 of the data byte is the direction, 1 meaning forward.
				if (byteData >> 7 == 1)		message += "[Avant] ";
				else						message += "[Arrière] ";

				// Values 2 to 127 are shown as steps 1 to 126, for example 0x4E gives 78, shown as
				// 77.
				speed = byteData & MASK_INST_ADV_SPEED;
				if (speed == 0b0000000)		message += SpecialSpeed.STOP;
				else if (speed == 0b0000001) message += SpecialSpeed.EMERGENCY_STOP;
				else						message += string.Format("{0}", speed-1);
			}
			// limitation de vitesse
			else if (ope == 0b11110)
			{
				message = "Limitation de vitesse : ";
				if (byteData >> 7 == 1)		message += "[Activé]";
				else						message += "[Désactivé]";
			}
			else
				message = "\"Advanced Opération\" non utilisée";

			return message;
		}

		/// <summary>
		/// Décoder l'instruction Direction de vitesse
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>chaine des fonctions activées</returns>
		private string DecodeInstructionSpeed(byte byteInst)
		{
			// Bit 4 is the extra low-order speed bit, for example 0x62 gives bitDir 0 and speed 2,
			// so 2*2+0-3 = 1.
			int bitDir = (byteInst & MASK_INST_SPEED_MODE) >> 4;
			int speed = byteInst & MASK_INST_SPEED;

			// Arrêt
			if (speed == 0b0000)		return SpecialSpeed.STOP;
			// Arrêt d'urgence
			else if (speed == 0b0001)	return SpecialSpeed.EMERGENCY_STOP;

			// mode 14 crans				mode 28/128 crans
			// & lum_F0						& bit_D
			//    0 000 = St					0 0000 = St
			//    0 001 = AU					0 0001 = AU
			//    0 010 = 1				    0 0010 = 1
			//    0 011 = 2				    0 0011 = 2
			//    0 100 = 3					0 010D = 3
			//    0 101 = 4					0 011D = 4
			//    0 110 = 5					0 10DD = 5
			//    0 111 = 6					0 11DD = 6
			//    1 000 = 7					1 00DD = 7
			//    1 001 = 8					1 01DD = 8
			//    1 010 = 9					1 10DD = 9
			//    1 011 = 10				    1 11DD = 10
			//    1 100 = 11 
			//    1 101 = 12 
			//    1 110 = 13
			//    1 111 = 14
			return string.Format("{0}", 2 * speed + bitDir - 3);
		}

		/// <summary>
		/// Décoder l'instruction Function Group One/Two
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>chaine des fonctions activées</returns>
		private string DecodeInstructionFunction(byte byteInst)
		{
			string fs = "";
			BitArray bits = new BitArray(new byte[] { byteInst });

			// function group one
			if ((byteInst & MASK_INST_TYPE) >> 5 == 0b100)
			{
				// Bit 4 is the light; bits 3 to 0 are F4 down to F1.
				if (bits[4])	fs += "FL ";
				for (int i = 3 ; i >= 0 ; i--)
				{
					if (bits[i]) fs += string.Format("F{0} ", i+1);
				}
			}
			// function group two
			else if ((byteInst & MASK_FCT_GRP_2) >> 4 == 0b1011)
			{
				for (int i = 3 ; i >= 0 ; i--)
				{
					if (bits[i]) fs += string.Format("F{0} ", i + 5);
				}
			}
			// function group two
			else if ((byteInst & MASK_FCT_GRP_2) >> 4 == 0b1010)
			{
				for (int i = 3 ; i >= 0 ; i--)
				{
					if (bits[i]) fs += string.Format("F{0} ", i + 9);
				}
			}
			// error
			else
				fs = "Prefix Error";

			return fs;
		}

		/// <summary>
		/// Décoder l'instruction Function Group Extended
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>chaine des fonctions activées</returns>
		private string DecodeInstructionFunctionExtended(byte byteInst, byte byteFunc)
		{
			string fs = "";
			BitArray bits = new BitArray(new byte[] { byteFunc });

			// function group two
			if (byteInst == 222)
			{
				for (int i = 7 ; i >= 0 ; i--)
				{
					if (bits[i]) fs += string.Format("F{0} ", i + 13);
				}
			}
			// function group two
			else if (byteInst == 223)
			{
				for (int i = 7 ; i >= 0 ; i--)
				{
					if (bits[i]) fs += string.Format("F{0} ", i + 21);
				}
			}
			// error
			else
				fs = "Prefix Error";

			return fs;
		}

		/// <summary>
		/// Décoder l'instruction Decoder Packet Operation 9 bits (direct mode)
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>message lisible par un humain</returns>
		private string DecodeInstructionAccessory9(byte byteInst)
		{
			// (000 AAA D) AAA = output pair ; D = output active
			string msg = string.Format("Fonction {0} ", byteInst & MASK_INST_ACCES_FCT);

			// Bit 3 is the output state; bits 0 to 2 are the function number.
			if ((byteInst & MASK_INST_ACCES_STATE) >> 3 == 1) msg += "[ON]";
			else											msg += "[OFF]";

			return msg;
		}

		/// <summary>
		/// Décoder l'instruction Decoder Packet Operation 11 bits (accessory mode)
		/// </summary>
		/// <param name="byteInst">fonction octet</param>
		/// <returns>message lisible par un humain</returns>
		private string DecodeInstructionAccessory11(byte byteInst)
		{
			// d0_d4 (0000 0XXX) XXXXX = Global Stop
			if (byteInst == 0)
				return "ARRÊT";

			// (AAA0 0XXX) XXXXX = 31 commandes
			return string.Format("Commande {0}", byteInst & MASK_INST_ACCES_FCT_EXT);
		}
		/// <summary>
		/// Décoder les byte de la trame DCC
		/// </summary>
		/// <param name="bytes">
		/// 2 à 6 bytes + 1 byte de checksum Dcc
		/// </param>
		/// <returns>
		/// False si un problème est survenu lors de la décodification
		/// </returns>
		private bool DecodeBytes(byte[] bytes)
		{
			// An empty packet is marked invalid and left undecoded.
			if (bytes.Length == 0)
				return false;

			// moteur d'instruction
			try
			{
				// la premiere valeur + mask
				BitArray bits = CreateBitArrayFromByte(bytes, 0);

				// IDLE PACKET
				if (bytes[0] == 255)
				{
					// An idle packet returns early with no instruction info.
					_address			= -1;
					_addressType		= AddressType.Idle;
					_instructionType	= InstructionType.SpecialIdle;
					return true;
				}

				// BROADCAST PACKET
				int i;
				// Address 0 is checked before the bit tests so it is not taken as short address 0.
				if (bytes[0] == 0)
				{
					_address			= 0;
					_addressType		= AddressType.Broadcast;
					i = 1;
				}
				// LOCOMOTIVE MULTI-FUNCTION ADRESSE LONGUE
				else if (bits[7] && bits[6])
				{
					_addressType		= AddressType.Locomotive;
					byte[] val			= new byte[2];
					val[0]				= bytes[1];
					// The little-endian ToUInt16 joins them as (bytes[0] & 0x3F) * 256 + bytes[1],
					// for example 0xC3 0x33 gives 3*256+51 = 819.
					val[1]				= (byte)(bytes[0] & MASK_ADDR_LONG);

					_address			= BitConverter.ToUInt16(val, 0);
					i					= 2;
				}
				// LOCOMOTIVE MULTI-FUNCTION ADRESSE COURTE
				else if (!bits[7])
				{
					_addressType		= AddressType.Locomotive;
					_address			= ConvertBitArrayToInt(bits);
					i					= 1;
				}
				// ACCESSORY DECODER PACKET - Primary Accessory Mode
				else
				{
					_addressType		= AddressType.Accessory;
					// byte supplémentaire à décoder
					BitArray bitsAccess;
					// A packet of one byte makes bytes[1] throw; the catch returns false.
					if ((bytes[1] & MASK_ADDR_ACCES_TYPE) >> 7 == 1)
					{
						i = 1;
						_instructionType = InstructionType.AccessoryDecoder9;
						bitsAccess = new BitArray(9, false);
					}
					else
					{
						i = 2;
						_instructionType = InstructionType.AccessoryDecoder11;
						bitsAccess = new BitArray(11, false);
					}

					// vérifier le nombre de bit à décoder le premier byte (morceau du 9 ou du 11 bits de fonction)
					BitArray tmpBit;
					// The six low bits of the first byte fill address bits 0 to 5.
					tmpBit = CreateBitArrayFromByte((byte)(bytes[0] & MASK_ADDR_LONG));
					for (int j=0; j<6; j++)
						bitsAccess[j] = tmpBit[j];

					// la suite (morceau du 9 bits de fonction)
					if (_instructionType == InstructionType.AccessoryDecoder9)
					{
						// Bits de fonctions
						tmpBit = CreateBitArrayFromByte((byte)((~bytes[1] & MASK_ADDR_ACCES_09_MSB)>>4));
						for (int j=0; j<3; j++)
							bitsAccess[6 + j] = tmpBit[j];
					}

					_address = ConvertBitArrayToInt(bitsAccess);

					// 11 bits : A10..A8 complémentés en d4_d6, le premier octet en A7..A2, A1 A0 en d1_d2
					if (_instructionType == InstructionType.AccessoryDecoder11)
						_address = ((~bytes[1] & MASK_ADDR_ACCES_09_MSB) << 4) | (_address << 2) | ((bytes[1] & 0x06) >> 1);
				}

				// d'autres types d'instructions
				if (bytes[0] == 0 && bytes[1] == 0)
				{
					// A reset also needs a broadcast address and a zero second byte; a one-byte
					// 0x00 packet throws and is marked invalid.
					_instructionType = InstructionType.SpecialReset;
				}
				// On vient de déterminer que l'adresse est dédiée à un accessoire
				else if (_addressType == AddressType.Accessory)
				{
					if (_instructionType == InstructionType.AccessoryDecoder9)
						_instructionInfo = DecodeInstructionAccessory9(bytes[i]);
					else if (_instructionType == InstructionType.AccessoryDecoder11)
						_instructionInfo = DecodeInstructionAccessory11(bytes[i]);
				}
				// branche commune ADRESSE COURTE et ADRESSE LONGUE
				else 
				{
					// les types d'instruction sur 3bits(d5_d7) : octet[i]
					_instructionType = DecodeInstructionType(bytes[i]);
	
					// -> 000 Control
					if (_instructionType == InstructionType.DecoderConsistControl)
						_instructionInfo = DecodeInstructionControl(bytes[i]);

					// -> 001 Advanced Operation
					if (_instructionType == InstructionType.AdvancedOperation)
						_instructionInfo = DecodeInstructionAdvancedOperation(bytes[i], bytes[i +1]);

					// -> 010, 011 Speed and Direction
					if ((_instructionType == InstructionType.SpeedDirectionReverse) || 
						(_instructionType == InstructionType.SpeedDirectionForward) )
						_instructionInfo = DecodeInstructionSpeed(bytes[i]);

					// -> 100, 101 Function Group One/Two
					if ((_instructionType == InstructionType.FunctionGroupOne) || 
						(_instructionType == InstructionType.FunctionGroupTwo) )
						_instructionInfo = DecodeInstructionFunction(bytes[i]);

					// -> 110 Function expentation
					if (_instructionType == InstructionType.ExpansionFunction)
						_instructionInfo = DecodeInstructionFunctionExtended(bytes[i], bytes[i +1]);
				}

				// Instruction types with no decoder, such as CV access, still count as valid with
				// empty info.
				return true;
			}
			catch(Exception)
			{
				// Any index beyond the packet length marks the packet invalid instead of dropping
				// the report.
				return false;
			}
			
		}
		#endregion

		#region propriétés

		/// <summary>
		/// Propriété en lecture/écriture juste pour le nombre d'occurrence
		/// </summary>
		public int Occurrence { get { return _numberOccurrence; } set { _numberOccurrence = value; } }
		/// <summary>
		/// adresse trouvée
		/// </summary>
		public int Address { get { return _address; } }
		/// <summary>
		/// type d'adresse trouvée
		/// </summary>
		public AddressType AddressType { get { return _addressType; } }
		/// <summary>
		/// type d'instruction trouvée
		/// </summary>
		public InstructionType InstructionType { get { return _instructionType; } }
		/// <summary>
		/// si le type d'instruction a besoin d'information complémentaire
		/// </summary>
		public string InstructionInfo { get { return _instructionInfo; } }

		/// <summary>
		/// Représentation en chaine binaire de la trame DCC analysée
		/// </summary>
		public string RawPacket { get { return _rawPacketToString; } }
		/// <summary>
		/// Si le packet est valide, c'est à dire qu'il a contient la bonne information suffisante
		/// </summary>
		public bool IsValid { get { return _isValidPacket; } }

		#endregion
	}
}
