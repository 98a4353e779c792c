using System;
using System.IO;

namespace GBA {
	public class Util {
		/// <summary>
		/// Values are little-endian: the lowest address holds the least significant byte.
		/// </summary>
		public static ushort ReadU16(byte[] array, uint position) {
			return (ushort)((array[position]) | array[position+1] << 8);
		}
		
		/** Read an unsigned dword from array at position in little endian format. */
		public static uint ReadU32(byte[] array, uint position) {
			return (uint)(array[position]) | ((uint)array[position+1] << 8) | ((uint)array[position+2] << 16) | ((uint)array[position+3] << 24);
		}

		public static void WriteU16(byte[] array, uint position, ushort value) {
			array[position] = (byte)(value & 0xFF);
			array[position + 1] = (byte)(value >> 8);
		}
		
		/** Write an unsigned dword to array at position in little endian format. */
		public static void WriteU32(byte[] array, uint position, uint value) {
			array[position] = (byte)(value & 0xFF);
			array[position + 1] = (byte)((value >> 8) & 0xFF);
			array[position + 2] = (byte)((value >> 16) & 0xFF);
			array[position + 3] = (byte)(value >> 24);
		}
	}	

	public class ROM {
		private byte[] rom;
		private string fileName;
		
		public uint Length {
			get { return (uint)length; }
		}
		private long length;

		/// <summary>
		/// The mask maps a bus address, as well as a plain file offset, onto the 32 MB image. Bytes
		/// are widened to chars one by one with no text decoding. The read stops at the first zero
		/// byte.
		/// </summary>
		public string ReadRawString(uint offset) {
			offset &= 0x1FFFFFF;
			string ret = "";
			while(rom[offset] != 0) {
				ret += (char)rom[offset++];
			}
			return ret;
		}
		
		/// <summary>
		/// Each char is cut to its low byte, and a terminating zero is written after the text.
		/// </summary>
		public void WriteRawString(uint offset, string str) {
			offset &= 0x1FFFFFF;
			int i = 0;
			for(; i < str.Length; i++)
				WriteU8(offset + (uint)i, (byte)str[i]);
			WriteU8(offset + (uint)i, 0);
		}
		
		public byte ReadU8(uint offset) {
			return this.rom[offset & 0x1FFFFFF];
		}

		/** Read an unsigned word from the rom at offset in little endian format. */
		public ushort ReadU16(uint offset) {
			return Util.ReadU16(rom, offset & 0x1FFFFFF);
		}
		
		/** Read an unsigned dword from the rom at offset in little endian format. */
		public uint ReadU32(uint offset) {
			return Util.ReadU32(rom, offset & 0x1FFFFFF);
		}

		/** Write an unsigned byte to the rom at offset. */
		public void WriteU8(uint offset, byte value) {
			rom[offset & 0x1FFFFFF] = value;
		}
		
		/** Write an unsigned word to the rom at offset in little endian format. */
		public void WriteU16(uint offset, ushort value) {
			Util.WriteU16(rom, offset & 0x1FFFFFF, value);
		}
		
		/** Write an unsigned dword to the rom at offset in little endian format. */
		public void WriteU32(uint offset, uint value) {
			Util.WriteU32(rom, offset & 0x1FFFFFF, value);
		}
		
		/// <summary>
		/// Returns the same array that the object uses, so writes to it go into the image itself.
		/// </summary>
		public byte[] Rom {
			get { return rom; }
		}
		
		public ROM(string filename) {
			this.fileName = filename;
			using(System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open)) {
				this.length = stream.Length;
				using(System.IO.BinaryReader reader = new System.IO.BinaryReader(stream)) {
						// Convert.ToInt32 throws for files of 2 GB or more.
						this.rom = reader.ReadBytes(Convert.ToInt32(stream.Length));
					}
				stream.Close();
			}
		}
		
		/** Save the modified rom to the filesystem. */
		public void Commit() {
			// FileMode.Create truncates the file, so the whole image is rewritten in place.
			using(System.IO.FileStream stream = new System.IO.FileStream(this.fileName, System.IO.FileMode.Create)) {
				using(System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream)) {
					writer.Write(rom);
				}
				stream.Close();
			}
		}
	}
}
