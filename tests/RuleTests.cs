/*
 * Pins the byte-level rules the update rests on: NetData frame builders, NetPacket checks and
 * their error texts, NetPacketStatus fields, ModemResult parsing and FileUpdateInfo header
 * reading. Body cuts a frame down to its payload. Expand decodes the run-length form, so a
 * compressed program block can be compared with the bytes it came from.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Linear.AccessBase.FirmwareUpdate.Tests
{
	/// <summary>The rules the update job rests on: frames, packets, modem results, file headers.</summary>
	public class RuleTests
	{
		/// <summary>
		/// Drops the six header bytes and the two trailing check bytes, so the 16-byte login frame
		/// leaves its 8-byte body.
		/// </summary>
		static byte[] Body(byte[] frame)
		{
			return frame.Skip(6).Take(frame.Length - 8).ToArray();
		}

		[Fact]
		public void LoginFrameCarriesThePasswordReversedAndPadded()
		{
			byte[] frame = NetData.GetLogin("abc", 2, 5);
			Assert.Equal(new byte[] { 0x5A, 0xA5, 0, 12, 0x25, (byte)NetData.NetCommands.CommandPassword }, frame.Take(6));
			Assert.Equal(new byte[] { (byte)'c', (byte)'b', (byte)'a', 0, 0, 0, 0, 0 }, Body(frame));
			Assert.True(new NetPacket(frame).IsPacketValid);
			Assert.Equal(NetData.NetCommands.CommandPassword, new NetPacket(frame).PacketType);
		}

		[Fact]
		public void ProgramBlockIsCompressedOnlyWhenShorterAndDecodesToTheBlock()
		{
			// Block 0 is a spread of values that run-length coding cannot shorten. Block 1 is 44
			// bytes of 0x11, ten distinct bytes and 202 bytes of 0xFF, which it can.
			byte[] firmware = new byte[3 * 256];
			for (int i = 0; i < 256; i++)
				firmware[i] = (byte)(i * 7 % 251);
			for (int i = 256; i < 512; i++)
				firmware[i] = i < 300 ? (byte)0x11 : i < 310 ? (byte)i : (byte)0xFF;

			byte[] plain = NetData.GetNodeProgram(1, 1, firmware, 0, 256);
			Assert.Equal((byte)NetData.NetCommands.CommandPutFlash, plain[5]);
			Assert.Equal(new byte[] { 10, 0, 0, 1, 0 }.Concat(firmware.Take(256)), Body(plain));

			byte[] packed = NetData.GetNodeProgram(1, 1, firmware, 1, 256);
			// The compressed form sets the high bit of the command byte, and the third body byte
			// follows the block index: 0 in the plain frame, 1 here.
			Assert.Equal((byte)NetData.NetCommands.CommandPutFlash | 0x80, packed[5]);
			Assert.True(new NetPacket(packed).IsPacketValid);
			byte[] body = Body(packed);
			Assert.Equal(new byte[] { 10, 0, 1, 1, 0 }, body.Take(5));
			Assert.Equal(firmware.Skip(256).Take(256), Expand(body.Skip(5).ToArray()));
		}

		/// <summary>The run-length code that NetData.Compress documents.</summary>
		static byte[] Expand(byte[] data)
		{
			MemoryStream block = new MemoryStream();
			for (int i = 0; i < data.Length; )
			{
				// The count is signed. A positive n repeats the next byte n times, so 0x2C 0x11
				// gives 44 bytes of 0x11. Zero or a negative n copies -n literal bytes, so 0xF6
				// copies the next ten and moves on eleven.
				int count = (sbyte)data[i];
				if (count > 0)
				{
					for (int j = 0; j < count; j++)
						block.WriteByte(data[i + 1]);
					i += 2;
				}
				else
				{
					block.Write(data, i + 1, -count);
					i += 1 - count;
				}
			}
			return block.ToArray();
		}

		[Fact]
		public void BadPacketsAreNamed()
		{
			Assert.Equal("No response from controller", new NetPacket(new byte[0]).ErrorDescription);
			Assert.Equal("Packet format error", new NetPacket(new byte[] { 0x5A, 0x5A, 0, 4, 0x11, 2, 0, 0 }).ErrorDescription);
			byte[] frame = NetData.GetPollStatus(1, 1);
			// Flipping one bit of the trailing check bytes keeps the frame format intact but fails
			// the CRC.
			frame[frame.Length - 1] ^= 1;
			Assert.False(new NetPacket(frame).IsPacketValid);
			Assert.Equal("Packet CRC error", new NetPacket(frame).ErrorDescription);
		}

		[Fact]
		public void StatusPacketGivesTypeVersionAndConfiguration()
		{
			byte[] status = new byte[28];
			// 0x23 with 0x45 is expected to read as type AE-2000 and version 3.45, while 0x53 in
			// the same byte gives no valid type.
			status[23] = 0x23;
			status[24] = 0x45;
			status[25] = (byte)'B';
			NetPacketStatus packet = new NetPacketStatus(status);
			Assert.Equal("AE-2000", packet.ControllerType);
			Assert.Equal("3.45", packet.FirmwareVersion);
			Assert.Equal("B", packet.Configuration);

			status[23] = 0x53;
			Assert.Equal("Invalid controller type", new NetPacketStatus(status).ControllerType);
			// A 27-byte status gives N/A for the configuration, even though byte 25 is still
			// present.
			Assert.Equal("N/A", new NetPacketStatus(status.Take(27).ToArray()).Configuration);
		}

		[Fact]
		public void ModemResultsAreOnlineErrorOrInProgress()
		{
			// Res=3 is online, Res=2 is an error whose text gains the "Error: " prefix, and Res=1
			// is neither.
			ModemResult online = new ModemResult("Res=3|String=Connected.");
			Assert.True(online.IsOnline);
			Assert.False(online.Error);
			Assert.Equal("Connected.", online.ToString());

			ModemResult error = new ModemResult("Res=2|String=No carrier");
			Assert.True(error.Error);
			Assert.False(error.IsOnline);
			Assert.Equal("Error: No carrier", error.ToString());

			ModemResult dialing = new ModemResult("Res=1|String=Dialing 555...");
			Assert.False(dialing.IsOnline || dialing.Error);
			Assert.Equal("Dialing 555...", dialing.ToString());
		}

		[Fact]
		public void FileHeaderIsValidatedAndRead()
		{
			string file = Path.GetTempFileName();
			try
			{
				byte[] data = new byte[0x10000 + 40];
				// Five NUL-ended strings at 0x10000: target, version, a third that no asserted
				// property reads, product line and configuration.
				System.Text.Encoding.ASCII.GetBytes("AE-1000\0" + "3.45\0" + "12\0" + "AccessBase\0" + "A\0").CopyTo(data, 0x10000);
				File.WriteAllBytes(file, data);
				Assert.True(FileUpdateInfo.ValidateFile(file));
				FileUpdateInfo info = new FileUpdateInfo(file);
				Assert.Equal(new[] { "AE-1000", "3.45", "AccessBase", "A" }, new[] { info.Target, info.Version, info.ProductLine, info.Configuration });

				// A file ending ten bytes past 0x10000 cuts the header strings short and fails. A
				// missing file gives false rather than an exception.
				File.WriteAllBytes(file, data.Take(0x10000 + 10).ToArray());
				Assert.False(FileUpdateInfo.ValidateFile(file));
				Assert.False(FileUpdateInfo.ValidateFile(file + ".missing"));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
