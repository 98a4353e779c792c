/*
 * Converts one map's tile grid between a GBA ROM and an XML layout read with a forward-only
 * XmlTextReader. The ROM constructor decompresses the LZ77 tile block found directly or through
 * the header pointer at +0x18. The XML constructor instead fills width, height, map_data and the
 * two XML addresses, resolving values through a flat key-to-value alias dictionary.
 * DumpMapDataToXML writes the grid out, and WriteToROM packs it back, taking the target from its
 * arguments, then from the XML addresses, then from the header pointer.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using GBA;
using GBA.Compression;

namespace WarsLib_01
{
	#region WarsMap
	public class WarsMap
	{
		private GBA.ROM r;
		
		/// <summary>
		/// Set only by the ROM constructor, as a masked offset.
		/// </summary>
		private uint headerAddress;
		private uint tileAddress;
		private byte width;
		private byte height;
		private uint mapDataLen;
		private UInt16[,] map_data;

		/// <summary>
		/// Filled from the awmap and tiles address attributes; WriteToROM uses them only when its
		/// own arguments are zero.
		/// </summary>
		private uint xmlHeaderAddress;
		private uint xmlTileAddress;
		
		/// <summary>
		/// Created only by the XML constructor; it is null on a map read from the ROM.
		/// </summary>
		private SortedDictionary<string, string> aliases;
		
		public WarsMap(string romFileName, uint header, uint tile)
		{
			byte[] buff = null;
			// Masking gives a file offset, e.g. 0x0803C000 becomes 0x3C000.
			headerAddress = header & 0x1FFFFFF;

			r = new ROM(romFileName);
			if (headerAddress > r.Length)
				throw new Exception(string.Format("Address (at {0} bytes) larger than file " +
					                              "size ({1} bytes).", headerAddress, r.Length));

			// The header word at +0x18 holds the tile pointer; tileAddress keeps its 0x08000000
			// bit until it is masked where used.
			if (tile == 0 && header != 0)
				tileAddress = r.ReadU32(headerAddress + 0x18);
			else
				tileAddress = tile;
			
			// Reached when both arguments are zero, or when the header word read above is zero.
			if (tileAddress == 0)
				throw new Exception("The tile data source was unspecified. A header or tiles address is required.");

			// The size and the data are both read at the masked tileAddress, an offset into the
			// image.
			buff = new byte[GBA.Compression.LZ77.GetDecompressedSize(r.Rom,tileAddress & 0x1FFFFFF)];
			GBA.Compression.LZ77.Decompress(r.Rom, tileAddress & 0x1FFFFFF, buff, 0);

			width = buff[0];
			height = buff[1];
			mapDataLen = (uint)(width * height * 2);
			map_data = new UInt16[height, width];

			// E.g. a 20 by 15 map gives mapDataLen 600 and needs a 602-byte buffer.
			if (mapDataLen + 2 != buff.Length)
				throw new Exception(String.Format("Map data dimensions do not match length of " +
					                              "decompressed data.", new object[0]));
			
			for (int h = 0; h < height; h++)
				for (int w = 0; w < width; w++)
					map_data[h, w] = GBA.Util.ReadU16(buff,(uint)(2 + ((h * width + w) * 2)));
		}

		public WarsMap(XmlTextReader r)
		{
			aliases = new SortedDictionary<string, string>();
			ParseXML(r);
		}
		private void ParseXML(XmlTextReader r)
		{
			string[] s;
			int c; // index
			// note: will only be used if using file alias
			string key, val;
			// Local, so each ParseXML call, including one for an alias file, starts filling rows
			// at the top.
			int row = 0;

			while (r.Read())
			{
				switch (r.NodeType)
				{
					case XmlNodeType.Element:
						switch (r.Name)
						{
							case "alias":
								#region ALIAS
								key = val = "";
								// A file attribute parses the named file at once into this same
								// object and dictionary, with XmlResolver null so that file's
								// external resources are not fetched.
								while (r.MoveToNextAttribute())
								{
										switch(r.Name)
										{
											case "file":
												using (XmlTextReader aliasReader = new XmlTextReader(r.Value))
												{
													aliasReader.XmlResolver = null;
													ParseXML(aliasReader);
												}
												break;
											case "key":
												key = r.Value;
												break;
											case "value":
												val = r.Value;
												break;
										} // switch on attribute
								} // foreach attribute	

								// if we were passed a file alias, and we have the file, we've already processed it 
								// so we can continue.
								if (key == "" || val == "")
									if (r.Name != "file")
										throw new Exception(String.Format("key or value omitted "
										                                  + "from alias entry on line {0}", r.LineNumber));
								// A key already present, even one from an alias file, makes Add
								// throw.
								if (key != "")
									aliases.Add(key, val);

								#endregion
								break; //case "alias"
							case "awmap":
                                while (r.MoveToNextAttribute())
                                {
                                    switch (r.Name)
                                    {
                                        case "address":
                                            // if we have the XML name of the address for the header...
                                            // change the address to the aliased address
                                            if (aliases.ContainsKey(r.Value))
                                                xmlHeaderAddress = Convert.ToUInt32(aliases[r.Value], 16);
                                            else
                                                xmlHeaderAddress = Convert.ToUInt32(r.Value, 16);
                                            break;
                                    }
                                }
							    break; // case "awmap"
							case "tiles":
                                while (r.MoveToNextAttribute())
                                {
                                    switch (r.Name)
                                    {
                                        case "address":
                                            // if we have the XML name of the address for the tiles...
                                            // change the address to the aliased address
                                            if (aliases.ContainsKey(r.Value))
                                                xmlTileAddress = Convert.ToUInt32(aliases[r.Value],16);
                                            else
                                                xmlTileAddress = Convert.ToUInt32(r.Value, 16);
                                            break;
                                        case "width":
                                            width = Convert.ToByte(r.Value);
                                            break;
                                        case "height":
                                            height = Convert.ToByte(r.Value);
                                            break;
                                    } //switch on attribute name
                                } //foreach attribute
				                // Zero here means the attribute was never set, since width and
				                // height start at zero.
				                if (width == 0 || height == 0)
					                throw new System.Exception("'tile' element missing height or width attribute.");
                                map_data = new UInt16[height, width];
                                break; //case "tiles"
                            case "row":
                                // ReadString returns the row's text, which is split on single
                                // spaces.
                                s = r.ReadString().Split(' ');

                                if (s.Length != width)
                                    throw new Exception(String.Format("Unexpected number of tiles in row at line {0} (expected: {1})", r.LineNumber, width));


								for (c = 0; c < width; c++)
								{
									// A whole token that is an alias key is replaced by its value
									// before the hex parse, so aliases must come before the rows
									// that use them.
									if (aliases.ContainsKey(s[c]))
										map_data[row, c] = Convert.ToUInt16(aliases[s[c]], 16);
									else
										map_data[row, c] = Convert.ToUInt16(s[c], 16);
								}
								row++;
								break; // case "row"
						} //switch on element name
						break; //case element of r.NodeType
				} // switch on node type
			} // while read via xmlTextReader
		}
		
		public void DumpMapDataToXML(XmlTextWriter w)
		{
			w.Formatting = Formatting.Indented;
			w.WriteStartDocument();
			w.WriteStartElement("awmap");
			// headerAddress is nonzero only after the ROM constructor, so a map built from XML
			// omits this attribute.
			if((headerAddress & 0x1FFFFFF) != 0)
				w.WriteAttributeString("address", String.Format("{0:X8}", headerAddress | 0x8000000));
			
			w.WriteStartElement("meta");
			w.WriteStartElement("description");
			w.WriteRaw("Dumped by WarLordConsole.");
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteStartElement("tiles");
			w.WriteAttributeString("address", String.Format("{0:X8}", tileAddress | 0x8000000));
			w.WriteAttributeString("width", width.ToString());
			w.WriteAttributeString("height", height.ToString());

			for (int h = 0; h < height; h++)
			{
				w.WriteStartElement("row");
				for (int j = 0; j < width; j++)
				{
					// Tiles are written as plain four-digit hex, with no alias substitution.
					w.WriteRaw(String.Format("{0:X4}", map_data[h, j]));
					if (j < width - 1)
						w.WriteRaw(" ");
				}
				w.WriteEndElement();
			}
			
			// WriteEndDocument also closes the tiles and awmap elements that are still open.
			w.WriteEndDocument();
			w.Close();
		}

		public void WriteToROM(string romFileName, uint mapHeaderPtr, uint mapTilesPtr, bool compress)
		{
			r = new ROM(romFileName);
			byte[] map;
			int pos;

			//record the XmlAddresses if necessary
			if (mapHeaderPtr == 0)
				mapHeaderPtr = xmlHeaderAddress;
			if (mapTilesPtr == 0)
				mapTilesPtr = xmlTileAddress;

			if (mapTilesPtr == 0 && mapHeaderPtr != 0)
				mapTilesPtr = r.ReadU32((mapHeaderPtr & 0x1FFFFFF) + 0x18);
			
			if (mapTilesPtr == 0)
				throw new Exception("The destination for the tile data was not specified.");

			map = new byte[width * height * 2 + 2];
			pos = 0;
			
			map[pos++] = width;
			map[pos++] = height;
			for (int h = 0; h < height; h++)
				for (int w = 0; w < width; w++)
				{
					map[pos++] = (byte)(map_data[h, w] & 0xFF);
					map[pos++] = (byte)(map_data[h, w] >> 8);
				}
			
			// The header is pointed at the tile data's location, written as a pointer with the
			// 0x8000000 bit.
			if (mapHeaderPtr != 0)
				r.WriteU32(mapHeaderPtr + 0x18, mapTilesPtr | 0x8000000);

			if(compress)
				LZ77.Compress(map, 0, r.Rom, mapTilesPtr & 0x1FFFFFF, width * height * 2 + 2, 2);
			else
				LZ77.FakeCompress(map, 0, r.Rom, mapTilesPtr & 0x1FFFFFF, width * height * 2 + 2);
			
			// Changes are committed only after the header and tile writes have both run.
			r.Commit();
		}
	}
	#endregion
}
