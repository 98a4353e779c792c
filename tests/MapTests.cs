/*
 * Runs the console end to end on images and XML files. The tests cover insert and dump round
 * trips, the obsolete constructors, uncompressed and simulated inserts, and dumping a hand-made
 * image whole or one part at a time. They also cover ref files with aliases and templates, the
 * fatal error on a bad row, alias lookup order, and LZ77 round trips.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using GBA;
using GBA.Compression;
using WarsLib;
using Xunit;

namespace Tests
{
    public class MapTests
    {
        /// <summary>
        /// An image made by hand: a header at 0x100 whose name is found through the table at
        /// 0x200, a 3x2 tile map of literals at 0x1000 and a unit list of two teams at 0x2000,
        /// with a record after its end that is not read.
        /// </summary>
        static string MadeImage()
        {
            byte[] rom = new byte[0x40000];
            // The pointer at 0x2496C leads to the name table at 0x200. The header's first value,
            // 2, picks its entry at 0x208 (0x200 + 2 * 4), which points to "Test" at 0x300.
            Util.WriteU32(rom, 0x2496C, 0x08000200);
            Util.WriteU16(rom, 0x100, 2);
            // This byte dumps as the header's "true" element.
            rom[0x103] = 1;
            // Tile map pointer at header offset 24 and unit list pointer at offset 32, matching
            // "08001000" and "08002000" in the dump.
            Util.WriteU32(rom, 0x100 + 24, 0x08001000);
            Util.WriteU32(rom, 0x100 + 32, 0x08002000);
            Util.WriteU32(rom, 0x208, 0x08000300);
            new byte[] { (byte)'T', (byte)'e', (byte)'s', (byte)'t' }.CopyTo(rom, 0x300);

            // Width 3, height 2, then six 16-bit tiles. The last pair 0x10, 0x20 is little-endian,
            // so it reads as 2010 in the second row.
            byte[] tiles = { 3, 2, 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 0x10, 0x20 };
            LZ77.FakeCompress(tiles, 0, rom, 0x1000, tiles.Length);

            // Each record fills a 12-byte slot. 254 followed by n opens team n, and the other
            // records are units whose bytes become fields in order, with unset bytes left zero.
            // 255 ends the list, so the unit record after it never appears in the dump.
            byte[][] records = {
                new byte[] { 254, 1 },
                new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 },
                new byte[] { 254, 2 },
                new byte[] { 4, 0, 1 },
                new byte[] { 5, 0, 2 },
                new byte[] { 255 },
                new byte[] { 6, 0, 3 }
            };
            // Records shorter than 12 bytes leave the rest of their slot zero, which is why the
            // team 2 units dump with zero fields.
            for (int i = 0; i < records.Length; i++)
                records[i].CopyTo(rom, 0x2000 + 12 * i);

            return Tool.Image("made.gba", rom);
        }

        static string[] Rows(XElement tileMap)
        {
            return tileMap.Elements().Select(row => row.Value).ToArray();
        }

        /// <summary>
        /// Each unit as its base, then its fields' names and values.
        /// </summary>
        static string[] Units(XElement unitList)
        {
            // The base attribute is null when absent, so plain units read as "1 :" with nothing
            // after the space.
            return unitList.Elements().SelectMany(team => team.Elements().Select(unit =>
                team.Attribute("id").Value + " " + (string)unit.Attribute("base") + ":" +
                string.Join(",", unit.Elements().Select(f => f.Name.LocalName + "=" + f.Value)))).ToArray();
        }

        [Fact]
        public void InsertWritesTheExampleAndItsDumpGivesItBack()
        {
            string image = Tool.Image("example.gba"), dump = Tool.File("example.xml"), again = Tool.Image("again.gba");

            // Empty output means no error. The next dump reads the map back from 0x08010000, where
            // this insert put it.
            Assert.Equal("", Tool.Run("-i", image, Tool.Example("map.xml")));
            Assert.Equal("", Tool.Run("-d", "--map=08010000", image, dump));
            Assert.Equal("", Tool.Run("-i", again, dump));

            // The first part is meta, which is left out of the comparison because it describes the
            // dump itself.
            Assert.Equal(Tool.Parts(Tool.Example("map.xml")).Skip(1), Tool.Parts(dump).Skip(1), XNode.EqualityComparer);
            // Inserting the dump again must reproduce the first image byte for byte.
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(again));

            // Comments in a header and in a team change nothing.
            string commented = Tool.File("commented.xml"), third = Tool.Image("commented.gba");
            // Puts comment nodes before a fog element and before each unit.
            File.WriteAllText(commented, File.ReadAllText(Tool.Example("map.xml")).Replace("<fog", "<!-- fog --><fog").Replace("<unit>", "<!-- unit --><unit>"));
            Assert.Equal("", Tool.Run("-i", third, commented));
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(third));
        }

        [Fact]
        public void ObsoleteConstructorsKeepWhatTheyParse()
        {
            string dump = Tool.File("obsolete.xml"), refDump = Tool.File("obsolete-ref.xml");
#pragma warning disable 612
            // Warning 612 is the obsolete-member warning, silenced for these two constructors. One
            // reads map XML; the other reads a ROM, taking its ref file from the options.
            new WarsMap(Tool.Example("map.xml"), new WarsOptions()).DumpToXML(new XmlTextWriter(dump, null));
            new WarsMap(new ROM(Tool.Image("obsolete.gba")), new WarsOptions { RefFileName = Tool.Example("ref.xml") }).DumpToXML(new XmlTextWriter(refDump, null));
#pragma warning restore 612

            Assert.Equal(Tool.Parts(Tool.Example("map.xml")).Skip(1), Tool.Parts(dump).Skip(1), XNode.EqualityComparer);
            // The ref file name given in the options comes out as the meta part's file attribute.
            Assert.Equal(Tool.Example("ref.xml"), Tool.Parts(refDump)[0].Attribute("file").Value);
        }

        [Fact]
        public void UncompressedInsertReadsBackAndSimulationWritesNothing()
        {
            string image = Tool.Image("literal.gba"), dump = Tool.File("literal.xml");

            // -s simulates the insert, so the image stays all zeros.
            Tool.Run("-i", "-s", image, Tool.Example("map.xml"));
            Assert.Equal(new byte[0x40000], File.ReadAllBytes(image));

            Tool.Run("-i", "-u", image, Tool.Example("map.xml"));
            byte[] rom = File.ReadAllBytes(image);
            // 26 bytes of literals, each run of eight behind a zero flag byte.
            Assert.Equal(new byte[] { 0x10, 26, 0, 0, 0, 4, 3 }, rom.Skip(0x12000).Take(7));
            // Offset 13 is the flag byte after the first eight literals (4 header bytes, 1 flag, 8
            // literals).
            Assert.Equal(0, rom[0x12000 + 4 + 9]);

            // The uncompressed tile map sits at 0x08012000. The example's tile map is its third
            // part, and the dump's is its second, after meta.
            Tool.Run("-d", "--tilemap=08012000", image, dump);
            Assert.Equal(Rows(Tool.Parts(Tool.Example("map.xml"))[2]), Rows(Tool.Parts(dump)[1]));
        }

        [Fact]
        public void DumpOfMapGivesHeaderTilesAndUnitsByTeam()
        {
            string dump = Tool.File("made.xml");

            Tool.Run("-d", "--map=08000100", MadeImage(), dump);

            XElement[] parts = Tool.Parts(dump);
            Assert.Equal(new[] { "meta", "header", "tileMap", "unitList" }, parts.Select(p => p.Name.LocalName));
            // Each header element's attribute values joined by spaces: id, name pointer and name;
            // then the flag; then the two pointers.
            Assert.Equal(new[] { "0002 08000300 Test", "true", "08001000", "08002000" },
                parts[1].Elements().Select(e => string.Join(" ", e.Attributes().Select(a => a.Value))));
            // Two rows of width 3, matching the bytes written at 0x1000.
            Assert.Equal(new[] { "0001 0002 0003", "0004 0005 2010" }, Rows(parts[2]));
            Assert.Equal(new[] {
                "1 :xpos=1,ypos=2,type=03,unk1=04,hp=5,ammo=6,fuel=7,unk2=08,unk3=09,ai=0A,unk4=0B,unk5=0C",
                "2 :xpos=4,ypos=0,type=01,unk1=00,hp=0,ammo=0,fuel=0,unk2=00,unk3=00,ai=00,unk4=00,unk5=00",
                "2 :xpos=5,ypos=0,type=02,unk1=00,hp=0,ammo=0,fuel=0,unk2=00,unk3=00,ai=00,unk4=00,unk5=00"
            }, Units(parts[3]));
        }

        [Theory]
        [InlineData("--header=08000100", "header")]
        [InlineData("--tilemap=08001000", "tileMap")]
        [InlineData("--unitlist=08002000", "unitList")]
        public void EachPartDumpsAlone(string option, string part)
        {
            string dump = Tool.File("part.xml");

            // Dumping one address with a part option writes only that part after meta.
            Tool.Run("-d", option, MadeImage(), dump);

            Assert.Equal(new[] { "meta", part }, Tool.Parts(dump).Select(p => p.Name.LocalName));
        }

        [Fact]
        public void DumpWithRefWritesAliasKeysAndTemplateBasesThatInsertBack()
        {
            string image = Tool.Image("ref.gba"), dump = Tool.File("ref.xml"), again = Tool.Image("ref-again.gba");
            string refs = Tool.File("commented-ref.xml");
            // Adds a comment inside templates to show the ref reader skips it.
            File.WriteAllText(refs, File.ReadAllText(Tool.Example("ref.xml")).Replace("<templates>", "<templates><!-- by type -->"));
            Tool.Run("-i", image, Tool.Example("map.xml"));

            Tool.Run("-d", "--map=08010000", "--ref=" + refs, image, dump);

            XElement[] parts = Tool.Parts(dump);
            Assert.Equal(refs, parts[0].Attribute("file").Value);
            // With a ref file the dump writes alias keys, so this element's text attribute reads
            // "example".
            Assert.Equal("example", parts[2].Elements().First().Attribute("text").Value);
            // Units name a template base and list only some fields, not the full twelve of a plain
            // dump.
            Assert.Equal(new[] { "1 soldier:ypos=1", "1 cannon:xpos=1,ypos=2", "2 soldier:xpos=3,hp=7,ai=hold" }, Units(parts[4]));

            // The <ref> is parsed with the schema of the dump's own folder.
            File.Copy("awmap.xsd", Tool.File("awmap.xsd"), true);
            Assert.Equal("", Tool.Run("-i", again, dump));
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(again));
        }

        [Fact]
        public void RowWithWrongTileCountIsFatalAndLeavesTheImage()
        {
            string image = Tool.Image("bad.gba"), xml = Tool.File("bad.xml");
            // Drops one tile from a four-tile row.
            File.WriteAllText(xml, File.ReadAllText(Tool.Example("map.xml")).Replace("<row>0001 0001 0002 0003</row>", "<row>0001 0001 0002</row>"));

            string output = Tool.Run("-i", image, xml);

            Assert.StartsWith("Fatal error: Unexpected number of tiles", output);
            // The error stops the insert before anything is written.
            Assert.Equal(new byte[0x40000], File.ReadAllBytes(image));
        }

        [Fact]
        public void AliasFileResolvesDomainThenGlobalThenText()
        {
            string file = Tool.File("aliases.xml");
            File.WriteAllText(file, "<awMap xmlns='urn:awmaps-schema'><aliases><domain name='type'><alias key='a' value='01'/></domain>" +
                "<domain name='global'><alias key='a' value='02'/><alias key='b' value='03'/></domain></aliases></awMap>");
            Aliases aliases = new Aliases();

            aliases.LoadFromXML(file);

            // "a" under type is found in its domain (01). Under ai it falls back to global (02).
            // "b" exists only in global (03). "c" is found nowhere and comes back as the key
            // itself.
            Assert.Equal(new[] { "01", "02", "03", "c" },
                new[] { aliases.GetValue("type", "a"), aliases.GetValue("ai", "a"), aliases.GetValue("type", "b"), aliases.GetValue("type", "c") });
        }

        [Fact]
        public void CompressAndFakeCompressEachDecompressBack()
        {
            // Noise barely shrinks: packed, it takes more than ten thousand bytes.
            byte[] noise = new byte[10002];
            new System.Random(1).NextBytes(noise);
            // The first array repeats a few values with every odd byte zero, so it packs well; the
            // noise does not.
            foreach (byte[] data in new[] { Enumerable.Range(0, 602).Select(i => (byte)(i % 2 == 1 ? 0 : i * i / 700 % 5)).ToArray(), noise })
            foreach (bool fake in new[] { false, true })
            {
                // Packed space is twice the input so growing noise still fits, and offset 8 checks
                // that reads and writes honour a nonzero start.
                byte[] packed = new byte[data.Length * 2], unpacked = new byte[data.Length];
                if (fake)
                    LZ77.FakeCompress(data, 0, packed, 8, data.Length);
                else
                    LZ77.Compress(data, 0, packed, 8, data.Length, 2);

                // The size stored in the packed header must equal the input length.
                Assert.Equal((uint)data.Length, LZ77.GetDecompressedSize(packed, 8));
                LZ77.Decompress(packed, 8, unpacked, 0);
                Assert.Equal(data, unpacked);
            }
        }
    }
}
