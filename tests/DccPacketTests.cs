/*
 * Checks DccPacket decoding on raw byte arrays built from hex strings, with one case per kind of
 * packet covering address form, instruction type and the InstructionInfo text. In every valid case
 * the last byte is the XOR of the others; for example, 0x45 ^ 0x62 = 0x27. The occurrence passed
 * in must come back unchanged. Packets of zero or one byte must be marked invalid.
 */
using System;
using BrireNex.ArduinoDccMonitor;
using Xunit;

namespace BrireNex.ArduinoDccMonitor.Tests
{
	public class DccPacketTests
	{
		/// <summary>
		/// Worked addresses: 0x45 is short address 69. C3 33 gives (0xC3 &amp; 0x3F) × 256 + 0x33 =
		/// 3 × 256 + 51 = 819. For 87 AB, 0x87 &amp; 0x3F = 7, and ((~0xAB &gt;&gt; 4) &amp; 7) =
		/// 5, times 64 gives 320, so the address is 327.
		/// </summary>
		[Theory]
		// adresses courte, longue, broadcast ; idle et reset
		[InlineData("45 62 27", AddressType.Locomotive, 69, InstructionType.SpeedDirectionForward, "1")]
		[InlineData("C3 33 3F CF 00", AddressType.Locomotive, 819, InstructionType.AdvancedOperation, "Vitesse 128 pas : [Avant] 78")]
		[InlineData("00 41 41", AddressType.Broadcast, 0, InstructionType.SpeedDirectionReverse, "EMERGENCY STOP")]
		[InlineData("FF 00 FF", AddressType.Idle, -1, InstructionType.SpecialIdle, "")]
		[InlineData("00 00 00", AddressType.Broadcast, 0, InstructionType.SpecialReset, "")]
		// vitesse 14/28 et 128 pas
		[InlineData("03 7F 7C", AddressType.Locomotive, 3, InstructionType.SpeedDirectionForward, "28")]
		[InlineData("03 60 63", AddressType.Locomotive, 3, InstructionType.SpeedDirectionForward, "STOP")]
		[InlineData("03 3F 00 3C", AddressType.Locomotive, 3, InstructionType.AdvancedOperation, "Vitesse 128 pas : [Arrière] STOP")]
		[InlineData("03 3F 81 BD", AddressType.Locomotive, 3, InstructionType.AdvancedOperation, "Vitesse 128 pas : [Avant] EMERGENCY STOP")]
		// contrôle décodeur
		[InlineData("03 01 02", AddressType.Locomotive, 3, InstructionType.DecoderConsistControl, "RESET matériel (RàZ : CV29, 31 et 32)")]
		[InlineData("03 0F 0C", AddressType.Locomotive, 3, InstructionType.DecoderConsistControl, "Demande acquittement décodeur")]
		[InlineData("03 02 01", AddressType.Locomotive, 3, InstructionType.DecoderConsistControl, "\"Decoder and Consist Control\" non reconnue")]
		// groupes de fonctions un, deux et étendu
		[InlineData("03 95 96", AddressType.Locomotive, 3, InstructionType.FunctionGroupOne, "FL F3 F1 ")]
		[InlineData("03 B9 BA", AddressType.Locomotive, 3, InstructionType.FunctionGroupTwo, "F8 F5 ")]
		[InlineData("03 A6 A5", AddressType.Locomotive, 3, InstructionType.FunctionGroupTwo, "F11 F10 ")]
		[InlineData("03 DE 81 5C", AddressType.Locomotive, 3, InstructionType.ExpansionFunction, "F20 F13 ")]
		[InlineData("03 DF 01 DD", AddressType.Locomotive, 3, InstructionType.ExpansionFunction, "F21 ")]
		// accessoires 9 et 11 bits
		[InlineData("87 AB 2C", AddressType.Accessory, 327, InstructionType.AccessoryDecoder9, "Fonction 3 [ON]")]
		[InlineData("86 F5 73", AddressType.Accessory, 6, InstructionType.AccessoryDecoder9, "Fonction 5 [OFF]")]
		[InlineData("87 25 03 A1", AddressType.Accessory, 1310, InstructionType.AccessoryDecoder11, "Commande 3")]
		[InlineData("87 25 00 A2", AddressType.Accessory, 1310, InstructionType.AccessoryDecoder11, "ARRÊT")]
		public void Decodes_EachKindOfPacket(string hex, AddressType addressType, int address, InstructionType instructionType, string info)
		{
			// Convert.FromHexString accepts no spaces, so they are stripped first. Occurrence 7
			// must come back as given.
			DccPacket packet = new DccPacket(Convert.FromHexString(hex.Replace(" ", "")), 7);

			Assert.True(packet.IsValid);
			Assert.Equal(7, packet.Occurrence);
			Assert.Equal(addressType, packet.AddressType);
			Assert.Equal(address, packet.Address);
			Assert.Equal(instructionType, packet.InstructionType);
			Assert.Equal(info, packet.InstructionInfo);
		}

		/// <summary>
		/// An empty array and a single short-address, broadcast or accessory byte hold no
		/// instruction or checksum. Each must construct without throwing and be marked invalid.
		/// </summary>
		[Theory]
		[InlineData("")]
		[InlineData("03")]
		[InlineData("00")]
		[InlineData("80")]
		public void MarksInvalid_EmptyOrTooShortPackets(string hex)
		{
			DccPacket packet = new DccPacket(Convert.FromHexString(hex), 1);

			Assert.False(packet.IsValid);
		}
	}
}
