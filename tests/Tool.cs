using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WarLordConsole;
using Xunit;

// The console reads awmap.xsd from the current folder and changes that folder while it parses,
// so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the console program as a user does, on images and files that the tests make in a
    /// folder of their own.
    /// </summary>
    static class Tool
    {
        public static readonly string Dir = Directory.CreateTempSubdirectory().FullName;

        public static string Example(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "examples", name);
        }

        public static string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>
        /// Writes an image, blank and 256 KiB unless its bytes are given, and returns its path.
        /// </summary>
        public static string Image(string name, byte[] bytes = null)
        {
            System.IO.File.WriteAllBytes(File(name), bytes ?? new byte[0x40000]);
            return File(name);
        }

        public static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(WarsOptions).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The elements under the root of a map XML file.
        /// </summary>
        public static XElement[] Parts(string path)
        {
            return XDocument.Load(path).Root.Elements().ToArray();
        }
    }
}
