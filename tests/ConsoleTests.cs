/*
 * Checks the console's option object and its entry point. One test parses a full command line and
 * checks every parsed field; the other runs the program, through Tool, with only one file and
 * checks that it prints the usage text and leaves the image untouched.
 */
using System.IO;
using WarLordConsole;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void OptionsTakeOneModeHexAddressesAndRepeatedRefsInOrder()
        {
            WarsOptions options = new WarsOptions();
            // "-vu" groups two flags, and "--ref" is given twice, once joined by "=" and once with
            // its value as the next word. The last two words are left over as the two files.
            options.ProcessArgs(new[] { "-d", "--map=8000", "--header", "1A", "--ref=a.xml", "-vu", "--ref", "b.xml", "image", "map.xml" });

            Assert.Equal(WarsOptions.programModes.Dump, options.Mode);
            Assert.Equal(new uint[] { 0x8000 }, options.MapsToDump);
            Assert.Equal(new uint[] { 0x1A }, options.HeadersToDump);
            Assert.Equal(new[] { "a.xml", "b.xml" }, options.References);
            Assert.True(options.verbose && options.uncompressed && !options.dryRun);
            Assert.Equal(("image", "map.xml"), (options.FirstArgument, options.SecondArgument));
            // With Dump already chosen by -d, a second mode request answers AbandonProgram.
            Assert.Equal(Mono.GetOptions.WhatToDoNext.AbandonProgram, options.SetModeI());
        }

        [Fact]
        public void FewerThanTwoFilesPrintsUsageAndTouchesNoFile()
        {
            string image = Tool.Image("usage.gba");

            string output = Tool.Run("-i", image);

            Assert.StartsWith("Usage:", output);
            Assert.Contains("--map=", output);
            // Tool.Image wrote 256 KiB of zeros, so any write to the image would show here.
            Assert.Equal(new byte[0x40000], File.ReadAllBytes(image));
        }
    }
}
