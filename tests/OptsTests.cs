/*
 * Checks Opts.SetOpts on classes whose members carry Argument attributes. It covers long and
 * grouped short flags, a bool with an optional value, string and int values (one through a
 * property), a positional argument, and three command lines refused with an ArgumentException.
 */
using System;
using ObjectAdapter.AttributeComOpts;
using Xunit;

namespace Tests
{
    public class OptsTests
    {
        public class Target
        {
            [Argument(false, "verbose")] public bool Verbose;
            [Argument(false, "q")] public bool Quiet;
            [Argument(false, "x")] public bool Extra;
            /// <summary>
            /// With "=?" the bool takes an optional value, so SetOption uses getBool instead of
            /// marking it true, and "--color=false" leaves it false.
            /// </summary>
            [Argument(false, "color=?")] public bool Color;
            [Argument(false, "name=")] public string Name;
            /// <summary>
            /// A property, so SetOption sets it through PropertyInfo rather than FieldInfo.
            /// </summary>
            [Argument(false, "count=")] public int Count { get; set; }
            /// <summary>
            /// Required and positional: "in.gba", the only bare word, lands here.
            /// </summary>
            [Argument(true, 1)] public string File;
        }

        public class Bare
        {
            [Argument(false, "out=")] public string Out;
        }

        public class Needs
        {
            [Argument(true, "must=")] public string Must;
        }

        /// <summary>
        /// One test, since the option tables are static: a required option that is missing stays
        /// missing for every later call, so that case comes last.
        /// </summary>
        [Fact]
        public void SetOptsFillsAnObjectAndRefusesBadCommandLines()
        {
            Target t = new Target();
            Opts.SetOpts(new object[] { t }, new[] { "--verbose", "-qx", "--color=false", "--name=map", "--count=42", "in.gba" });

            Assert.True(t.Verbose && t.Quiet && t.Extra && !t.Color);
            Assert.Equal(("map", 42, "in.gba"), (t.Name, t.Count, t.File));

            // No objects are given, so every option is unknown.
            Exception unknown = Assert.Throws<ArgumentException>(() => Opts.SetOpts(new object[0], new[] { "--nosuch" }));
            Assert.StartsWith("Unknown option", unknown.Message);
            // "out=" needs a value and "--out" gives none.
            Exception bare = Assert.Throws<ArgumentException>(() => Opts.SetOpts(new object[] { new Bare() }, new[] { "--out" }));
            Assert.StartsWith("No option specified", bare.Message);
            // The required "must" option is absent from the empty command line.
            Exception missing = Assert.Throws<ArgumentException>(() => Opts.SetOpts(new object[] { new Needs() }, new string[0]));
            Assert.StartsWith("Missing option", missing.Message);
        }
    }
}
