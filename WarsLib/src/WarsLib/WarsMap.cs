/*
 * Converts map data between a GBA ROM image and XML documents that must validate against the
 * urn:awmaps-schema schema. WarsMap gathers headers, tile maps and unit lists into three lists.
 * They come either from the ROM held in its r field, where LoadMap reads a header and then follows
 * its tileMap and unitList pointers, or from XML through ParseXML. ParseXML walks ref files
 * recursively and hands one shared Aliases object and template set to each loader in document
 * order. DumpToXML writes the collected items back out, and WriteToROM opens a ROM file, has each
 * item write itself and commits once at the end. ROM reads keep addresses as file offsets by
 * masking with 0x1FFFFFF, and writes turn them back into pointers by OR-ing in 0x8000000.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using GBA;
using GBA.Compression;

namespace WarsLib
{
    #region WarsOptions
    /// <summary>
    /// Settings taken by the obsolete WarsMap constructors; in the ROM one, a zero address means
    /// not given, and the tile map and unit list addresses are then read from the header.
    /// </summary>
    public class WarsOptions
    {
        // public fields
        public uint TileMapAddress;         // address of tile data
        public uint UnitListAddress;        // address of unit list
        public uint HeaderAddress;          // address of advance wars header
        public bool Compress;               // whether or not to compress unit list
        public string RefFileName;          // path to base xml file

        //public methods
        public WarsOptions()
        {
            TileMapAddress = 0;
            UnitListAddress = 0;
            HeaderAddress = 0;
            Compress = true;
            // An empty name means the ROM constructor parses no reference XML.
            RefFileName = "";
        }
    }
    #endregion

    #region WarsMapHeader

    /// <summary>
    /// One map header: a 16-bit name index at +0, a fog byte at +3, the tile map pointer at +24 and
    /// the unit list pointer at +32; the name pointer itself sits in a separate table indexed by
    /// the name index.
    /// </summary>
    public class WarsMapHeader
    {
        // private fields
        UInt16 nameIndex;
        UInt32 namePointer;
        string nameText;
        bool fog;
        
        // public fields
        public UInt32 tileMap;          // address of tile data
        public UInt32 unitList;         // address of unit list

        /// <summary>
        /// Header offset; masked when read from the ROM, taken as parsed when read from XML.
        /// </summary>
        UInt32 address;

        // public methods
        public void LoadFromNode(XmlNode node, Aliases a)
        {
            // The address attribute is required, since its .Value is read without a check; the
            // text goes through the aliases under the "address" category and is then parsed as
            // hex.
            address = Convert.ToUInt32(a.GetValue("address",node.Attributes["address"].Value), 16);
            XmlElement element;
            
            // A comment under the header is no XmlElement; its name matches no case below.
            foreach (XmlNode n in node.ChildNodes)
            {
                element = n as XmlElement;
                switch (n.Name)
                {
                    case "name":
                        // Each attribute is optional; a missing one leaves its field as it was,
                        // which is zero or null on a fresh header.
                        if (element.HasAttribute("index"))
                            nameIndex = Convert.ToUInt16(a.GetValue("index", element.Attributes["index"].Value), 16);
                        if (element.HasAttribute("address"))
                            namePointer = Convert.ToUInt32(a.GetValue("address", element.Attributes["address"].Value), 16);
                        if (element.HasAttribute("text"))
                            nameText = a.GetValue("name", element.Attributes["text"].Value);
                        break;
                    case "fog":
                        if (element.HasAttribute("enable"))
                            fog = (element.Attributes["enable"].Value == "true" || element.Attributes["enable"].Value == "1") ? true : false;
                        break;
                    case "tileMap":
                        if (element.HasAttribute("address"))
                            tileMap = Convert.ToUInt32(a.GetValue("address", element.Attributes["address"].Value), 16);
                        break;
                    case "unitList":
                        if (element.HasAttribute("address"))
                            unitList = Convert.ToUInt32(a.GetValue("address", element.Attributes["address"].Value), 16);
                        break;
                } //switch on name of child nodes of header node
            } //foreach child node in header node
        } //LoadFromNode()

        public void LoadFromROM(ROM r, UInt32 addr)
        {
            // Masking turns a pointer into a file offset, e.g. 0x08123456 becomes 0x00123456; it
            // is stored in both the local and the field.
            UInt32 a = address = (addr & 0x1FFFFFF);

            nameIndex = r.ReadU16(a);
            // The 32-bit word read at 0x0802496C is the base of a table of 4-byte entries, and
            // entry nameIndex sits at base + nameIndex * 4, e.g. index 5 is at base + 0x14.
            namePointer = r.ReadU32((((uint)nameIndex) << 2) + r.ReadU32(0x0802496C));
            nameText = r.ReadRawString(namePointer);
            // Any nonzero byte counts as fog on.
            fog = (r.ReadU8(a + 3) == 0) ? false : true;
            // Both pointers keep their stored value, 0x08000000 bit included; LoadMap masks them
            // when it follows them.
            tileMap = r.ReadU32(a + 24);
            unitList = r.ReadU32(a + 32);
        }

        public void DumpToXML(XmlTextWriter w, Aliases a)
        {
            w.WriteStartElement("header");
            // The offset is turned back into a pointer and offered to GetKey under "address", so
            // the dumped text is whatever the aliases give for it.
            w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", address | 0x8000000)));
            w.WriteStartElement("name");
            w.WriteAttributeString("index", a.GetKey("index", String.Format("{0:X4}", nameIndex)));
            // Unlike the header address, these pointers are written exactly as held, in eight hex
            // digits.
            w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", namePointer)));
            w.WriteAttributeString("text", a.GetKey("name", nameText));
            w.WriteEndElement();
            w.WriteStartElement("fog");
            w.WriteAttributeString("enable", (fog) ? "true" : "false");
            w.WriteEndElement();
            w.WriteStartElement("tileMap");
            w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", tileMap)));
            w.WriteEndElement();
            w.WriteStartElement("unitList");
            w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", unitList)));
            w.WriteEndElement();
            w.WriteEndElement();
            
        }

        /// <summary>
        /// Writes the layout LoadFromROM reads: the table base is read again so namePointer lands
        /// in entry nameIndex, and the name text is written at namePointer itself. The OR with
        /// 0x8000000 makes a pointer given with or without that bit store the same value.
        /// </summary>
        public void WriteToROM(ROM r)
        {
            r.WriteU16(address, nameIndex);
            r.WriteU32((((uint)nameIndex) << 2) + r.ReadU32(0x0802496C), namePointer);
            r.WriteRawString(namePointer, nameText);
            r.WriteU8(address + 3, (byte)((fog) ? 1 : 0));
            r.WriteU32(address + 24, tileMap | 0x8000000);
            r.WriteU32(address + 32, unitList | 0x8000000);
        }
    }

    #endregion

    #region WarsMap
    public class WarsMap
    {
        // private fields
        WarsTileMap tiles;
        WarsUnitList units;
        
        /// <summary>
        /// Source for the address-based loaders; only the ROM constructors set it, and WriteToROM
        /// replaces it with the file it writes.
        /// </summary>
        ROM r;
        /// <summary>
        /// Shared by every file parsed into this map, refs included, so an alias defined in a ref
        /// is visible in the files that follow it.
        /// </summary>
        Aliases aliases;
        WarsUnitTemplates templates;

        WarsOptions options;
        WarsMapHeader header;

        /// <summary>
        /// Each list keeps its items in load order, and DumpToXML and WriteToROM process them in
        /// that order, headers first, then tile maps, then unit lists.
        /// </summary>
        ArrayList headers;
        ArrayList unitLists;
        ArrayList tileMaps;

        /// <summary>
        /// File names of parsed refs, as written in their file attribute and so relative to the
        /// referring file's folder; DumpToXML writes them back as ref elements.
        /// </summary>
        ArrayList ReferenceFiles;
        
        // public methods
        [Obsolete]
        public WarsMap(string fileName, WarsOptions o) : this()
        {
            options = o;
            tiles = new WarsTileMap();
            units = new WarsUnitList();
            ParseXML(fileName, false);
        }

        public WarsMap()
        {
            aliases = new Aliases();
            templates = new WarsUnitTemplates();

            headers = new ArrayList();
            tileMaps = new ArrayList();
            unitLists = new ArrayList();
            
            ReferenceFiles = new ArrayList();
        }

        /// <summary>
        /// Needs r, so it only works on a map built with a ROM.
        /// </summary>
        public void LoadHeader(uint address)
        {
            WarsMapHeader h = new WarsMapHeader();
            h.LoadFromROM(r,address & 0x1FFFFFF);
            headers.Add(h);
        }

        public void LoadHeader(XmlNode node, Aliases a)
        {
            WarsMapHeader h = new WarsMapHeader();
            h.LoadFromNode(node, a);
            headers.Add(h);
        }

        /// <summary>
        /// The header is read first because its two pointers tell where the unit list and tile map
        /// are; those loaders mask the pointers themselves.
        /// </summary>
        public void LoadMap(uint address)
        {
            WarsMapHeader h = new WarsMapHeader();
            h.LoadFromROM(r, address & 0x1FFFFFF);
            headers.Add(h);
            LoadUnitList(h.unitList);
            LoadTileMap(h.tileMap);
        }

        public void LoadUnitList(uint address)
        {
            WarsUnitList u = new WarsUnitList();
            u.LoadFromROM(r, address & 0x1FFFFFF);
            unitLists.Add(u);
        }

        public void LoadUnitList(XmlNode node, Aliases a)
        {
            WarsUnitList u = new WarsUnitList();
            // Templates are taken as they stand now, so only templates loaded before this unitList
            // element can be used.
            u.LoadFromNode(node, a, templates); 
            unitLists.Add(u);
        }

        public void LoadTileMap(uint address)
        {
            WarsTileMap m = new WarsTileMap();
            m.LoadFromROM(r, address & 0x1FFFFFF);
            tileMaps.Add(m);
        }

        public void LoadTileMap(XmlNode node, Aliases a)
        {
            WarsTileMap m = new WarsTileMap();
            m.LoadFromNode(node, a);
            tileMaps.Add(m);
        }

        public void ParseXML(string fileName, bool isRef)
        {
            // Only refs are recorded, so a dump re-creates the ref elements but not the main file.
            if (isRef)
                ReferenceFiles.Add(fileName);

            string currentPath = Directory.GetCurrentDirectory();

            XmlReaderSettings schemaSettings = new XmlReaderSettings();
            schemaSettings.Schemas.Add("urn:awmaps-schema","awmap.xsd");
            // Every file, refs included, must match the schema; without a validation handler a
            // schema error makes the load below throw.
            schemaSettings.ValidationType = ValidationType.Schema;
            
            XmlDocument d = new XmlDocument();
            using (XmlReader xr = XmlReader.Create(fileName, schemaSettings))
                d.Load(xr);

            // n is the last separator of either kind, e.g. "maps/a.xml" gives 4 and path "maps"; a
            // bare "a.xml" gives -1 and a leading separator gives 0, and both leave the current
            // directory unchanged.
            int n = fileName.LastIndexOf('/');
            if (fileName.LastIndexOf("\\") > n)
                n = fileName.LastIndexOf("\\");

            string path;
            
            if (n > 0)
            {
                path = fileName.Substring(0, n);
                // Relative ref and schema paths in this file resolve against the file's own
                // folder. The original directory is restored after the loop, even when it throws.
                Directory.SetCurrentDirectory(path);
            }

            XmlElement root = d.DocumentElement;

            try
            {
                foreach (XmlNode child in root.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "ref":
                            // The ref file is parsed completely, into the same lists, aliases and
                            // templates, before this file's later elements are read.
                            ParseXML(child.Attributes["file"].Value, true);
                            break;
                        case "header":
                            LoadHeader(child, aliases);
                            break;
                        // Aliases and templates affect only elements that come after them, since
                        // each loader uses the shared objects as they stand at its turn.
                        case "aliases":
                            aliases.LoadFromNode(child);
                            break;
                        case "templates":
                            templates.LoadFromNode(child, aliases);
                            break;
                        case "tileMap":
                            LoadTileMap(child, aliases);
                            break;
                        case "unitList":
                            LoadUnitList(child, aliases);
                            break;
                        default:
                            // Other elements, such as meta, are skipped.
                            continue;
                    }
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(currentPath);
            }
        }

        /// <summary>
        /// Same setup as the parameterless constructor plus the ROM; nothing is read until a Load
        /// method is called.
        /// </summary>
        public WarsMap(ROM rom)
        {
            r = rom;
            aliases = new Aliases();
            templates = new WarsUnitTemplates();
            headers = new ArrayList();
            tileMaps = new ArrayList();
            unitLists = new ArrayList();
            ReferenceFiles = new ArrayList();
        }

        [Obsolete]
        public WarsMap(ROM rom, WarsOptions o) : this(rom)
        {
            options = o;
            tiles = new WarsTileMap();
            units = new WarsUnitList();

            header = new WarsMapHeader();

            if (options.RefFileName != "")
                ParseXML(options.RefFileName, true);

            // The masked offset may equal the length and still pass, e.g. 0x08800000 masks to
            // 0x800000 and passes on a ROM exactly 0x800000 bytes long.
            if ((options.HeaderAddress & 0x1FFFFFF) > r.Length)
                throw new Exception(String.Format("Header Address specified ({0:X8}) larger than file size ({1:X8}).", options.HeaderAddress & 0x1FFFFFF, r.Length));

            // If is the only one specified, we can find the tile data via the header pointer
            if (options.TileMapAddress == 0 && options.HeaderAddress != 0)
                options.TileMapAddress = r.ReadU32(options.HeaderAddress + 24);

            // we can also find the unit list this way.
            if (options.UnitListAddress == 0 && options.HeaderAddress != 0)
                options.UnitListAddress = r.ReadU32(options.HeaderAddress + 32);
            
            if ((options.TileMapAddress & 0x1FFFFFF) > r.Length)
                throw new Exception(String.Format("Tile Address specified ({0:X8}) larger than file size ({1:X8}).", options.TileMapAddress & 0x1FFFFFF, r.Length));

            if (options.HeaderAddress != 0)
                header.LoadFromROM(r, options.HeaderAddress);

            if (options.TileMapAddress != 0)
                tiles.LoadFromROM(r, options.TileMapAddress);
            
            if (options.UnitListAddress != 0)
                units.LoadFromROM(r, options.UnitListAddress);
        }

        public void DumpToXML(XmlTextWriter w)
        {
            // The writer is closed at the end, so the caller cannot use it after this call.
            w.Formatting = Formatting.Indented;
            w.WriteStartDocument();
            w.WriteStartElement("awMap");
            w.WriteAttributeString("version", "1.1");
            w.WriteAttributeString("xmlns", "urn:awmaps-schema");

            // Refs come first so that reloading the dump brings in their aliases and templates
            // before the items that use them.
            foreach (string s in ReferenceFiles)
            {
                w.WriteStartElement("ref");
                w.WriteAttributeString("file", s);
                w.WriteEndElement();
            }

            w.WriteStartElement("meta");
            w.WriteStartElement("description");
            w.WriteString("Dumped by WarLord.");
            w.WriteEndElement();
            w.WriteEndElement();

            foreach (WarsMapHeader h in headers)
                h.DumpToXML(w, aliases);

            foreach (WarsTileMap m in tileMaps)
                m.DumpToXML(w, aliases);

            // Units are written against the templates, so only their differences from the
            // best-matching template appear.
            foreach (WarsUnitList u in unitLists)
                u.DumpToXML(w, aliases, templates);

            w.WriteEndElement();

            w.WriteEndDocument();
            w.Close();
        }

        public void WriteToROM(string romFileName, bool compress)
        {
            // Opens romFileName as a new ROM; the one the map may have been read from is not
            // written to.
            r = new ROM(romFileName);

            foreach (WarsMapHeader h in headers)
                h.WriteToROM(r);
            
            foreach (WarsTileMap m in tileMaps)
                m.WriteToROM(r, compress);

            foreach (WarsUnitList u in unitLists)
                u.WriteToROM(r);

            // Commit runs only after every item has written, so a throw part way through commits
            // nothing.
            r.Commit();
        }
    }
    #endregion

    #region WarsTileMap
    public class WarsTileMap
    {
        // private fields
        UInt16[,] mapData;
        Byte width;
        Byte height;
        UInt32 address;

        // public accessors
        public UInt32 TileAddress
        {
            get { return address; }
        }

        public Byte Width
        {
            get { return width; }
        }

        public Byte Height
        {
            get { return height; }
        }

        public void DumpToXML(XmlTextWriter w, Aliases a)
        {
            // null address denotes no need to dump this tilemap
            if (address == 0)
                return;

            w.WriteStartElement("tileMap");
            w.WriteAttributeString("address", a.GetKey("address", String.Format("{0:X8}", address | 0x8000000)));
            w.WriteAttributeString("width", width.ToString());
            w.WriteAttributeString("height", height.ToString());

            for (int h = 0; h < height; h++)
            {
                w.WriteStartElement("row");
                for (int j = 0; j < width; j++)
                {
                    // Each tile is written as four hex digits offered to GetKey under "row",
                    // separated by single spaces, e.g. "0001 0002 0003" for width 3.
                    w.WriteRaw(a.GetKey("row", String.Format("{0:X4}", mapData[h, j])));
                    if (j < width - 1)
                        w.WriteRaw(" ");
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        public void WriteToROM(ROM r, bool compress)
        {
            // Layout is width byte, height byte, then the tiles row by row as 16-bit values, e.g.
            // a 30 by 20 map needs 30 * 20 * 2 + 2 = 1202 bytes.
            byte[] map = new byte[width * height * 2 + 2];
            int pos = 0;

            map[pos++] = (byte)width;
            map[pos++] = (byte)height;

            for (int h = 0; h < height; h++)
                for (int w = 0; w < width; w++)
                {
                    // Low byte first, so tile 0x1234 is stored as 0x34, 0x12.
                    map[pos++] = (byte)(mapData[h, w] & 0xFF);
                    map[pos++] = (byte)(mapData[h, w] >> 0x8);
                }

            if (compress)
                LZ77.Compress(map, 0, r.Rom, address & 0x1FFFFFF, width * height * 2 + 2, 2);
            else
                LZ77.FakeCompress(map, 0, r.Rom, address & 0x1FFFFFF, width * height * 2 + 2);
        }
        
        //public methods
        public WarsTileMap()
        {
        }

        public void LoadFromNode(XmlNode node, Aliases a)
        {
            // Width and height are decimal, not hex; a value above 255 makes Convert.ToByte throw.
            height = Convert.ToByte(node.Attributes["height"].Value);
            width = Convert.ToByte(node.Attributes["width"].Value);
            address = Convert.ToUInt32(a.GetValue("address",node.Attributes["address"].Value), 16);

            mapData = new UInt16[height, width];

            int row = 0;
            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.Name == "row")
                {
                    String[] s;

                    // Splitting on single spaces means a doubled, leading or trailing space adds
                    // an empty entry, which then fails the width check.
                    s = n.InnerText.Split(' ');

                    if (s.Length != width)
                        throw new Exception(String.Format("Unexpected number of tiles in row (expecting {1})\n:{0}", n.InnerText, width));

                    for (int i = 0; i < width; i++)
                        mapData[row, i] = Convert.ToUInt16(a.GetValue("row", s[i]), 16);
                    // Rows fill from the top in document order; too few leave the remaining rows
                    // zero, and one more than height makes the array write throw.
                    row++;
                } //if name == row
            } // foreach child node in node
        } //LoadFromNode()

        public void LoadFromROM(ROM r, UInt32 tileAddr)
        {
            address = tileAddr & 0x1FFFFFF;
            // The buffer is sized from the decompressed length recorded in the LZ77 data at the
            // offset.
            byte[] buff = new byte[LZ77.GetDecompressedSize(r.Rom, address)];

            try {
                LZ77.Decompress(r.Rom, address, buff, 0);
            } catch (Exception e) {
                // The original exception is wrapped, keeping only its message.
                throw new Exception("LZ77 Decompression Error: " + e.Message);
            }

            width = buff[0];
            height = buff[1];

            // The dimensions must explain the whole buffer, e.g. width 15 and height 10 need
            // exactly 302 bytes.
            if (width * height * 2 + 2 != buff.Length)
                throw new Exception(String.Format("Map data dimensions do not match length of decompressed data. (tileAddress={0:X8})",address));

            mapData = new UInt16[height, width];

            for (int h = 0; h < height; h++)
                for (int w = 0; w < width; w++)
                    mapData[h, w] = Util.ReadU16(buff, (uint)(2 + ((h * width + w) * 2)));
        } //LoadFromROM()
    }
    #endregion

    #region WarsUnitTemplates
    /// <summary>
    /// Named unit prototypes, kept sorted by name, used to fill units when loading and to shorten
    /// unit entries when dumping.
    /// </summary>
    public class WarsUnitTemplates
    {
        SortedDictionary<string, WarsUnit> templates;

        public WarsUnitTemplates()
        {
            templates = new SortedDictionary<string, WarsUnit>(); 
        }

        public void Add(string name, WarsUnit unit)
        {
            templates.Add(name, unit);
        }

        /// <summary>
        /// An unknown name throws rather than returning null.
        /// </summary>
        public WarsUnit GetTemplate(string name)
        {
            if (templates.ContainsKey(name))
                return templates[name];
            else
                throw new Exception(String.Format("No template with name {0} found.", name));
        }

        public void DumpUnitToXML(XmlTextWriter w, WarsUnit u, Aliases a)
        {
            // A score picks the closest template: a matching Type adds 1000, each of the nine
            // other byte fields adds 10, and X and Y add 1 each. E.g. Type, Hp and Ammo matching
            // give 1020, which beats Type, X and Y at 1002.
            int matches, match = 1000;
            string name = "";
            WarsUnit template = null;
            
            foreach (KeyValuePair<string, WarsUnit> t in templates)
            {
                matches = 0;
                if (t.Value.X == u.X) matches++;
                if (t.Value.Y == u.Y) matches++;
                if (t.Value.Type == u.Type) matches += 1000;
                if (t.Value.Unk1 == u.Unk1) matches += 10;
                if (t.Value.Hp == u.Hp) matches += 10;
                if (t.Value.Ammo == u.Ammo) matches += 10;
                if (t.Value.Fuel == u.Fuel) matches += 10;
                if (t.Value.Unk2 == u.Unk2) matches += 10;
                if (t.Value.Unk3 == u.Unk3) matches += 10;
                if (t.Value.Ai == u.Ai) matches += 10;
                if (t.Value.Unk4 == u.Unk4) matches += 10;
                if (t.Value.Unk5 == u.Unk5) matches += 10;

                // Starting at 1000 with a strict comparison means a template is chosen only if
                // Type matches and at least one other field does, since the others together reach
                // only 92; on a tie the earlier name in sorted order is kept.
                if (matches > match)
                {
                    match = matches;
                    name = t.Key;
                    template = t.Value;
                }
            }

            w.WriteStartElement("unit");
            // Without a chosen template there is no base attribute and every field below is
            // written.
            if (template != null)
                w.WriteAttributeString("base", name);

            if(template == null || template.X != u.X)
            {
                w.WriteStartElement("xpos");
                // X, Y, Hp, Ammo and Fuel are written in decimal; the remaining fields are written
                // as two hex digits offered to GetKey under their own element name.
                w.WriteString(u.X.ToString());
                w.WriteEndElement();
            }
            if(template == null || template.Y != u.Y)
            {
                w.WriteStartElement("ypos");
                w.WriteString(u.Y.ToString());
                w.WriteEndElement();
            }
            if(template == null || template.Type != u.Type)
            {
                w.WriteStartElement("type");
                w.WriteString(a.GetKey("type", String.Format("{0:X2}", u.Type)));
                w.WriteEndElement();
            }
            if(template == null || template.Unk1 != u.Unk1)
            {
                w.WriteStartElement("unk1");
                w.WriteString(a.GetKey("unk1", String.Format("{0:X2}", u.Unk1)));
                w.WriteEndElement();
            }
            if(template == null || template.Hp != u.Hp)
            {
                w.WriteStartElement("hp");
                w.WriteString(u.Hp.ToString());
                w.WriteEndElement();
            }
            if(template == null || template.Ammo != u.Ammo)
            {
                w.WriteStartElement("ammo");
                w.WriteString(u.Ammo.ToString());
                w.WriteEndElement();
            }
            if(template == null || template.Fuel != u.Fuel)
            {
                w.WriteStartElement("fuel");
                w.WriteString(u.Fuel.ToString());
                w.WriteEndElement();
            }
            if(template == null || template.Unk2 != u.Unk2)
            {
                w.WriteStartElement("unk2");
                w.WriteString(a.GetKey("unk2", String.Format("{0:X2}", u.Unk2)));
                w.WriteEndElement();
            }
            if(template == null || template.Unk3 != u.Unk3)
            {
                w.WriteStartElement("unk3");
                w.WriteString(a.GetKey("unk3", String.Format("{0:X2}", u.Unk3)));
                w.WriteEndElement();
            }
            if(template == null || template.Ai != u.Ai)
            {
                w.WriteStartElement("ai");
                w.WriteString(a.GetKey("ai", String.Format("{0:X2}", u.Ai)));
                w.WriteEndElement();
            }
            if(template == null || template.Unk4 != u.Unk4)
            {
                w.WriteStartElement("unk4");
                w.WriteString(a.GetKey("unk4", String.Format("{0:X2}", u.Unk4)));
                w.WriteEndElement();
            }
            if(template == null || template.Unk5 != u.Unk5)
            {
                w.WriteStartElement("unk5");
                w.WriteString(a.GetKey("unk5", String.Format("{0:X2}", u.Unk5)));
                w.WriteEndElement();
            }

            w.WriteEndElement();
        }

        public void LoadFromNode(XmlNode node, Aliases a)
        {
            WarsUnit unit;

            foreach (XmlNode n in node.ChildNodes)
            {
                // Comments and whitespace are skipped; each element must carry a name attribute.
                if (!(n is XmlElement))
                    continue;
                unit = new WarsUnit();
                unit.LoadFromNode(n, a);
                // A repeated template name makes SortedDictionary.Add throw.
                templates.Add(n.Attributes["name"].Value, unit);
            }
        }
    }
    #endregion
}
