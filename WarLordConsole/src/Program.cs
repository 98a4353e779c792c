/*
 * Moves map data between a ROM image and an XML file, in one of two directions. Main lets
 * WarsOptions parse the command line and requires exactly two leftover arguments: the ROM path,
 * then the XML path. In Insert mode it reads the XML into a WarsMap and writes that map into the
 * ROM. In Dump mode it builds a WarsMap over the ROM, loads each requested address and writes the
 * result as XML. The -v flag switches Logger on before any work, and each step is wrapped in a
 * LogStartEvent/LogEndEvent pair.
 */
using System;
using GBA;
using WarsLib;
using System.Xml;
using Mono.GetOptions;

namespace WarLordConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            WarsOptions options = new WarsOptions();

            // ProcessArgs runs the option fields and handler methods of WarsOptions, so the mode,
            // the flags and every address list are already set when it returns.
            options.ProcessArgs( args );

            if ( options.verbose )
            {
                Logger.IsActivated = true;
            }

            // This check must come before any use of FirstArgument or SecondArgument, which index
            // RemainingArguments directly. For example, passing only a ROM path prints usage and
            // exits without touching any file.
            if ( options.RemainingArguments.Length != 2 )
            {
                options.DoUsage();
                return;
            }

            // Undefined, which results when neither -i nor -d was given, falls to the default
            // branch and exits with no message.
            switch (options.Mode)
            {
                case WarsOptions.programModes.Insert:
                    try
                    {
                        WarsLib.WarsMap m = new WarsLib.WarsMap();

                        Logger.LogStartEvent("Parsing XML file {0}", options.SecondArgument);
                        // The XML is parsed before the ROM is touched, so a failure while parsing
                        // stops the run before anything is written. This branch passes false here,
                        // while the dump branch passes true for its reference files.
                        m.ParseXML(options.SecondArgument, false);
                        Logger.LogEndEvent();

                        if ( !options.dryRun )
                        {
                            Logger.LogStartEvent("Inserting data into {0}", options.FirstArgument);
                            // Compression is on unless -u was given, because the flag is negated
                            // here.
                            m.WriteToROM(options.FirstArgument, !options.uncompressed);
                            Logger.LogEndEvent();
                        } else {
                            Logger.Log( "Dry run, data not written to ROM." );
                        }
                    }
                    catch ( Exception e )
                    {
                            // An exception from any step in this branch ends the run with only its
                            // message printed and no stack trace.
                            Console.WriteLine( "Fatal error: {0}", e.Message );
                    }
                    break;
                case WarsOptions.programModes.Dump:
                    try
                    {
                        Logger.Log( String.Format("Creating new instance of WarsMap using {0}", options.FirstArgument ) );
                        // The ROM is loaded once, and every Load call below works on this same
                        // map.
                        WarsLib.WarsMap m = new WarsMap( new ROM(options.FirstArgument) );

                        // All reference files are parsed before any address is loaded. The loads
                        // then run in a fixed order by kind (headers, maps, tile maps, unit
                        // lists), and within each kind in the order the options appeared.
                        foreach (string strRef in options.References)
                        {
                            Logger.LogStartEvent("Parsing reference file {0}", strRef);
                            m.ParseXML(strRef, true);
                            Logger.LogEndEvent();
                        }

                        foreach (uint uiHeader in options.HeadersToDump)
                        {
                            Logger.LogStartEvent("Loading header at {0:X8}", uiHeader);
                            m.LoadHeader(uiHeader);
                            Logger.LogEndEvent();
                        }

                        foreach (uint uiMap in options.MapsToDump)
                        {
                            Logger.LogStartEvent("Loading map and associated data at {0:X8}", uiMap);
                            m.LoadMap(uiMap);
                            Logger.LogEndEvent();
                        }

                        foreach (uint uiTileMap in options.TileMapsToDump)
                        {
                            Logger.LogStartEvent("Loading tile map at {0:X8}", uiTileMap);
                            m.LoadTileMap(uiTileMap);
                            Logger.LogEndEvent();
                        }

                        foreach (uint uiUnitList in options.UnitListsToDump)
                        {
                            Logger.LogStartEvent("Loading unit list at {0:X8}", uiUnitList);
                            m.LoadUnitList(uiUnitList);
                            Logger.LogEndEvent();
                        }

                        if ( !options.dryRun )
                        {
                            Logger.LogStartEvent("Dumping to {0}", options.SecondArgument);
                            // Passing a null encoding makes XmlTextWriter write UTF-8. A dry run
                            // skips this line, so the XML file is never created.
                            m.DumpToXML( new XmlTextWriter(options.SecondArgument, null) );
                            Logger.LogEndEvent();
                        } else {
                            Logger.Log( "Dry run, data not written to XML file." );
                        }
                    }
                    catch ( Exception e )
                    {
                        Console.WriteLine( "Fatal error: {0}", e.Message );
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Writes a WARNING or ERROR prefix with the line and column taken from the exception, then
        /// the validation message on the same line.
        /// </summary>
        private static void ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            if ( args.Severity == System.Xml.Schema.XmlSeverityType.Warning )
                Console.Write("\nWARNING at ({0},{1}): ", args.Exception.LineNumber, args.Exception.LinePosition );
            else if ( args.Severity == System.Xml.Schema.XmlSeverityType.Error )
                Console.Write("\nERROR at ({0},{1}): ", args.Exception.LineNumber, args.Exception.LinePosition );

            Console.WriteLine( args.Message );
        }

        /// <summary>
        /// Prints a fixed help text listing the modes and options.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine( "WarLord - Advance Wars 2 Map Tool, (C) 2006 Lorvafen" );
            Console.WriteLine( "Usage: WarLordConsole <mode> [options] rom xml_file" );
            Console.WriteLine( "Mode:" );
            Console.WriteLine( "  -i                 Insert map data" );
            Console.WriteLine( "  -d                 Dump map data" );
            Console.WriteLine( "Options:" );
            Console.WriteLine( "  --header=ADDRESS   Specify map header address" );
            Console.WriteLine( "  --tile=ADDRESS     Specify tile data address" );
            Console.WriteLine( "  -u                 Write 'uncompressed' map data (only literals used)" );
        }
    }
}
