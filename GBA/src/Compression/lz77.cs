/*
 * Reads and writes an LZ77 stream whose 4-byte header holds a type byte and a 24-bit little-endian
 * decompressed size. Decompress walks flag bytes whose bits, top bit first, choose either a
 * literal byte or a 2-byte back-reference. Compress searches earlier source bytes for matches of 3
 * to 18 bytes, groups up to eight entries under one flag byte, and pads its output to a multiple
 * of four. FakeCompress writes the same format using only literals.
 */
using System;

namespace GBA.Compression
{
	public class LZ77 {
		public static uint GetDecompressedSize(byte[] source, uint sPos) {
			// Dropping the low header byte leaves the 24-bit size.
			return Util.ReadU32(source, sPos) >> 8;
		}
	
		public static int Decompress(byte[] source, uint sPos, byte[] dest, uint dPos){
			uint header = Util.ReadU32(source, sPos);
			sPos += 4;
			uint size = header >> 8;
			while(size > 0){
				int flags = source[sPos++];
				if(flags != 0){
					for(uint a = 0; a < 8; a++){
						if((flags & 0x80) == 0x80){ //Compressed bytes
							// The two bytes are read big-endian: the top nibble is the length
							// minus 3 and the low 12 bits are the offset minus 1, so 0x2123 copies
							// 5 bytes starting 0x124 back.
							int tmp = (source[sPos++] << 8);
							tmp |= source[sPos++];
							int n = (tmp >> 12) + 3;
							int disp = (int)(dPos - (tmp & 0xFFF) - 1);
							for(ushort cb = 0; cb < n; cb++){
								// Copying one byte at a time means an overlapping source repeats
								// bytes just written.
								dest[dPos++] = dest[disp++];
								size--;
								// Returns as soon as size reaches zero, even in the middle of a
								// block.
								if(size == 0) return 0;
							}
						}else{
							dest[dPos++] = source[sPos++];
							size--;
							if(size == 0) return 0;
						}
						flags <<= 1;
					}
				}else{ //Copy bytes directly
					for(uint a = 0; a < 8; a++){
						dest[dPos++] = source[sPos++];
						size--;
						if(size == 0) return 0;
					}
				}
			}
			return 0;
		}
		
		public static int FakeCompress(byte[] source, uint sPos, byte[] dest, uint dPos, int size){
			// Writes the header, then a zero flag byte before each run of eight literals, which
			// Decompress copies straight through.
			dest[dPos++] = 0x10;
			dest[dPos++] = (byte)((size & 0x0000FF) >> 0);
			dest[dPos++] = (byte)((size & 0x00FF00) >> 8);
			dest[dPos++] = (byte)((size & 0xFF0000) >> 16);
			byte c = 0;
			while(size > 0){
				if(c == 0){
					dest[dPos++] = 0x00;
					c = 8;
				}
				dest[dPos++] = source[sPos++];
				size--;
				c--;
			}
			return 0;
		}
		
		public static int Compress(byte[] source, uint sPos, byte[] dest, uint dPos, int size, uint compression) {
			uint[] uncomparr = new uint[16];
			int ret, n, bufferPos = 0;
			// Room for the worst case: the header, every byte a literal with a flag byte per eight,
			// and the padding.
			byte[] buffer = new byte[size + size / 8 + 9];
			int tonext = 0;
			int a;
			uint pos = 0;
			uint bestDisp = 1, best = 2;
			uint len;
			int cnt = -1;
			int flags = 0;
			
			//writing header
			buffer[0] = 16;
			buffer[1] = (byte)((size & 0x0000FF) >> 0);
			buffer[2] = (byte)((size & 0x00FF00) >> 8);
			buffer[3] = (byte)((size & 0xFF0000) >> 16);
			bufferPos = 4;
			// The first compression+1 bytes are stored as literals so the match search has bytes
			// behind it.
			while (tonext <= compression){
				cnt++;
				uncomparr[2 * cnt] = source[sPos+tonext];
				tonext++;
				pos++;
			}
			uint disp = pos-1;
			uint disp_min = compression;
			
			while (pos < size){
				ret = 0;
				// 18 is the longest match that a 4-bit length field plus 3 can hold.
				if ((size - pos > 18)){
					n = 18;
				} else {
					n = (int)(size - pos);
				}
				best = 2;
				do {
					len = 0;
					a = 0;
					while(source[sPos + pos - disp_min - 1] != source[sPos + pos]) {
						disp_min++;
						if (disp_min > disp - 1) break;
					}
					for (int b = 1; b <= n; b++) {
						if (((sPos + pos + a - disp_min - 1) < 0) || (source[sPos + pos + a - disp_min - 1] != source[sPos + pos + b - 1])) break;
						len++;
						a++;
						// Wraps a so the compared bytes cycle through the last disp_min+1 bytes,
						// letting a match run past the current position the way the decoder's
						// overlapping copy does.
						if ((a - disp_min) == 1) a = 0;
					}
					if (len > best){
						best = len;
						bestDisp = disp_min;
						if ((best + pos + 1) > size) {
							// ret counts the entries in the final block and marks that block for
							// flushing.
							ret = cnt + 2;
						}
					}
					if ((pos + 2) > size) {
						ret = cnt + 2;
					}
					disp_min++;
				} while ((disp_min <= disp-1)&& (best != n));
				
				cnt++;
				// Matches shorter than 3 bytes cannot be encoded, so a literal is stored instead.
				if (best < 3) {
					flags <<= 1;
					uncomparr[2 * cnt] = source[sPos + pos];
					pos++; disp++;
				}else{
					flags = (flags << 1) + 1;
					uncomparr[2 * cnt] = best - 3;
					uncomparr[2 * cnt + 1] = bestDisp;
					pos += best; disp += best;
				}
				// Caps the displacement at the largest value the 12-bit field can hold.
				if (disp > 4095) {disp = 4095;}
				disp_min = compression;
				if ((cnt == 7) || (ret > 0)){ //writing to buffer every 8 entries and at the end of the data
					if (ret <= 0)	tonext =7;
					else tonext = ret-1;
					
					buffer[bufferPos] = (byte)flags;
					if (ret > 0) {
						// Moves a short final block's flags into the top bits, so ret 3 shifts
						// them by 5.
						buffer[bufferPos] = (byte)(buffer[bufferPos] << (8 - ret));
					}
					bufferPos++;
					for(int c = 0; c <= tonext; c++){
						if((flags & (1 << (tonext-c)))!=0){
							uint temp = uncomparr[2 * c + 1] & 0x000000FF;
							temp <<= 4;
							temp += uncomparr[2 * c];
							temp <<= 4;
							uint temp2 = uncomparr[2 * c + 1] & 0x00000F00;
							temp2 >>= 8;
							temp += temp2;
							// The first byte packs the length minus 3 with the high offset nibble
							// and the second holds the low offset byte, so length 5 at offset
							// 0x123 gives 0x21, 0x23.
							buffer[bufferPos + 1] = (byte)((temp & 0x0000FF00) >> 8);
							buffer[bufferPos] = (byte)(temp & 0x000000FF);
							bufferPos += 2;
						} else {
							buffer[bufferPos] = (byte)uncomparr[2 * c];
							bufferPos++;
						}
					}
					cnt = -1;
				}
				
			}
			
			buffer[bufferPos] = 0;
			if ((bufferPos & 3) != 0) {
				for (int d = 1; d <= (4 - (bufferPos & 3)); d++) {
					buffer[bufferPos + d] = 0;
				}
				// Pads the output to a multiple of four, so a length of 13 becomes 16.
				bufferPos = bufferPos + (4 - (bufferPos&3));
			}
			
			Array.Resize(ref buffer, bufferPos);
			buffer.CopyTo(dest, dPos);
			
			
			return 0;
		}
		
	}
}
