/*
 * Exercises the WarsLib_01 WarsMap. It reads a tile map either at an address or through a header
 * pointer, dumps it to XML, and reads that XML back with an alias. It then writes the map to a new
 * address and rejects a row whose tile count differs from the width.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using GBA;
using GBA.Compression;
using WarsLib_01;
using Xunit;

namespace Tests
{
    public class LegacyMapTests
    {
        static string Dump(WarsMap map)
        {
            StringWriter xml = new StringWriter();
            map.DumpMapDataToXML(new XmlTextWriter(xml));
            return xml.ToString();
        }

        static WarsMap Read(string xml)
        {
            return new WarsMap(new XmlTextReader(new StringReader(xml)));
        }

        [Fact]
        public void ReadsTilesByHeaderOrAddressAndWritesThemElsewhere()
        {
            byte[] rom = new byte[0x40000];
            // Width 2, height 2, then four little-endian 16-bit tiles: 0001, 00AA, 0003, 0004,
            // which the two row asserts check.
            byte[] tiles = { 2, 2, 1, 0, 0xAA, 0, 3, 0, 4, 0 };
            // The header at 0x100 holds the tile pointer at offset 0x18, so both reads below reach
            // 0x1000.
            Util.WriteU32(rom, 0x100 + 0x18, 0x08001000);
            LZ77.FakeCompress(tiles, 0, rom, 0x1000, tiles.Length);
            string image = Tool.Image("legacy.gba", rom);

            string byAddress = Dump(new WarsMap(image, 0, 0x08001000));
            string byHeader = Dump(new WarsMap(image, 0x08000100, 0));

            Assert.Contains("<tiles address=\"08001000\" width=\"2\" height=\"2\">", byAddress);
            Assert.Contains("<row>0001 00AA</row>", byAddress);
            Assert.Contains("<row>0003 0004</row>", byAddress);
            // Reading through the header differs only in the address attribute on the root.
            Assert.Equal(byAddress.Replace("<awmap>", "<awmap address=\"08000100\">"), byHeader);

            // The XML names the header, whose tile pointer then follows the tiles; rows may follow
            // each other with no space between them.
            Read(Regex.Replace(byHeader, @">\s+<", "><").Replace("00AA", "sea").Replace("<meta>", "<alias key=\"sea\" value=\"00AA\" /><meta>"))
                .WriteToROM(image, 0, 0x08003000, true);
            // Writing with the header repoints it to 0x08003000, and the alias "sea" turns back
            // into 00AA, so only the address changes.
            Assert.Equal(byHeader.Replace("08001000", "08003000"), Dump(new WarsMap(image, 0x08000100, 0)));
        }

        [Fact]
        public void RowWithWrongTileCountThrows()
        {
            // Width 2 but only one tile in the row.
            Exception e = Assert.Throws<Exception>(() => Read("<awmap><tiles address='08001000' width='2' height='1'><row>0001</row></tiles></awmap>"));

            Assert.StartsWith("Unexpected number of tiles", e.Message);
        }
    }
}
