/*
 * Defines the command-line options on top of Mono.GetOptions, which sets the attributed fields and
 * calls the attributed methods while ProcessArgs walks the arguments. Boolean flags are plain
 * fields. The mode methods record a single mode and abandon the run if a second mode option is
 * given. The address options parse hexadecimal text and append it to per-kind lists, which Program
 * reads back as typed arrays once parsing is done. Arguments that are not options supply the ROM
 * and XML paths.
 */
using System;
using Mono.GetOptions;
using System.Collections;

namespace WarLordConsole
{
    class WarsOptions : Options
    {
        [Option("Enable verbose console logging", 'v')]
        public bool verbose;

        [Option("Write 'uncompressed' map data", 'u')]
        public bool uncompressed;

        [Option("Run as a simulation - no files created or modified", 's', "simulation")]
        public bool dryRun;

        protected override void InitializeOtherDefaults() 
        {
            // Together with the next line, this makes a cluster like -vis read as -v -i -s,
            // turning on verbose logging, insert mode and the dry run in one token. Long forms
            // such as --simulation use the double dash.
            ParsingMode = OptionsParsingMode.Both | OptionsParsingMode.GNU_DoubleDash;
            BreakSingleDashManyLettersIntoManyOptions = true;

            // SetModeI and SetModeD test for Undefined to detect that a second mode option was
            // given.
            mode = programModes.Undefined;
        }

        /// <summary>
        /// KillOption removes this built-in option, and returning GoAhead lets parsing continue.
        /// </summary>
        [KillOption]
        public override WhatToDoNext DoHelp2()
        {
            return WhatToDoNext.GoAhead;
        }

        public enum programModes
        {
            Undefined,
            Insert,
            Dump
        }

        programModes mode;

        public programModes Mode { get { return mode; } }

        /// <summary>
        /// The first and second arguments that are not options: the image path, then the XML path.
        /// </summary>
        public string FirstArgument { get { return RemainingArguments[0]; } }
        /// <summary>
        /// Neither property checks bounds, so callers must first confirm that two leftover
        /// arguments exist, as Main does.
        /// </summary>
        public string SecondArgument { get { return RemainingArguments[1]; } }

        [Option("Set mode to insert.", 'i', "insert")]
        public WhatToDoNext SetModeI()
        {
            // A second mode option, such as -i -d or -i -i, abandons the run rather than replacing
            // the first mode.
            if (mode != programModes.Undefined)
                return WhatToDoNext.AbandonProgram;

            mode = programModes.Insert;

            return WhatToDoNext.GoAhead;
        }

        [Option("Set mode to dump.", 'd', "dump")]
        public WhatToDoNext SetModeD()
        {
            if (mode != programModes.Undefined)
                return WhatToDoNext.AbandonProgram;

            mode = programModes.Dump;

            return WhatToDoNext.GoAhead;
        }

        /// <summary>
        /// Unlike SetModeI and SetModeD, this method overwrites a mode that is already set. Names
        /// are matched case-insensitively, so "Dump", "D" and "d" all select Dump.
        /// </summary>
        public WhatToDoNext SetMode(string strMode)
        {
            switch (strMode.ToLower())
            {
                case "insert":
                case "i":
                    mode = programModes.Insert;
                    break;
                case "dump":
                case "d":
                    mode = programModes.Dump;
                    break;
                default:
                    // Unrecognised mode text prints the help text and then abandons the run.
                    DoHelp();
                    return WhatToDoNext.AbandonProgram;
            }

            return WhatToDoNext.GoAhead;
        }

        ArrayList references = new ArrayList();

        /// <summary>
        /// Returns a string array of all reference parameter parsed at the command line.
        /// </summary>
        public string[] References { get { return (string[])references.ToArray(typeof(string)); } }

        /// <summary>
        /// Each --ref occurrence appends one file name, and Program parses the files in the order
        /// given.
        /// </summary>
        [Option(-1, "Reference file for use when dumping", LongForm = "ref")]
        public WhatToDoNext SetReferenceFile(string fileName)
        {
            this.references.Add(fileName);
            return WhatToDoNext.GoAhead;
        }

        ArrayList mapsToDump = new ArrayList();
        /// <summary>
        /// Each read copies the list into a new uint[]. The cast succeeds because only boxed uint
        /// values are ever added to the list.
        /// </summary>
        public uint[] MapsToDump { get { return (uint[])mapsToDump.ToArray(typeof(uint)); } }

        [Option(-1, "Dump the header and associated data at address specified\tby PARAM", LongForm = "map")]
        public WhatToDoNext SetMapToDump(string mapAddress)
        {
            // The text is parsed as base 16, so --map=8A1234 yields 0x008A1234 (decimal 9048628).
            // Non-hex text throws FormatException, and a value above FFFFFFFF throws
            // OverflowException.
            uint uiAddress = Convert.ToUInt32(mapAddress, 16);

            mapsToDump.Add(uiAddress);

            return WhatToDoNext.GoAhead;
        }

        ArrayList headersToDump = new ArrayList();
        public uint[] HeadersToDump { get { return (uint[])headersToDump.ToArray(typeof(uint)); } }

        [Option(-1, "Dump the header at address specified by PARAM", LongForm = "header")]
        public WhatToDoNext SetHeaderToDump(string headerAddress)
        {
            // Uses the same hexadecimal parsing as --map, with each occurrence appending another
            // header address.
            uint uiAddress = Convert.ToUInt32(headerAddress, 16);

            headersToDump.Add(uiAddress);

            return WhatToDoNext.GoAhead;
        }

        ArrayList tileMapsToDump = new ArrayList();
        public uint[] TileMapsToDump { get { return (uint[])tileMapsToDump.ToArray(typeof(uint)); } }

        [Option(-1, "Dump the tile map at address specified by PARAM", LongForm = "tilemap")]
        public WhatToDoNext SetTileMapToDump(string tileMapAddress)
        {
            // Uses the same hexadecimal parsing, with each occurrence appending a tile map
            // address.
            uint uiAddress = Convert.ToUInt32(tileMapAddress, 16);

            tileMapsToDump.Add(uiAddress);

            return WhatToDoNext.GoAhead;
        }

        ArrayList unitListsToDump = new ArrayList();
        public uint[] UnitListsToDump { get { return (uint[])unitListsToDump.ToArray(typeof(uint)); } }

        [Option(-1, "Dump the unit list at address specified by PARAM", LongForm = "unitlist")]
        public WhatToDoNext SetUnitListToDump(string unitListAddress)
        {
            // Uses the same hexadecimal parsing, with each occurrence appending a unit list
            // address that Program loads last.
            uint uiAddress = Convert.ToUInt32(unitListAddress, 16);

            unitListsToDump.Add(uiAddress);

            return WhatToDoNext.GoAhead;
        }
    }
}
