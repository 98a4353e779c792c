// Stand-in for the Mono.GetOptions library, which no package registry serves. It holds only the
// members that the console's WarsOptions and Program use: it reads the [Option] attributes of an
// Options subclass and hands the parsing and the option list to the Mono.Options package.
using System;
using System.Reflection;
using OptionSet = Mono.Options.OptionSet;

namespace Mono.GetOptions
{
    public enum WhatToDoNext
    {
        AbandonProgram,
        GoAhead
    }

    [Flags]
    public enum OptionsParsingMode
    {
        Linux = 1,
        Windows = 2,
        Both = 3,
        GNU_DoubleDash = 4
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
    public class OptionAttribute : Attribute
    {
        public string Description;
        public char ShortForm;
        public string LongForm;

        public OptionAttribute(string description, char shortForm)
        {
            Description = description;
            ShortForm = shortForm;
        }

        public OptionAttribute(string description, char shortForm, string longForm) : this(description, shortForm)
        {
            LongForm = longForm;
        }

        /// <summary>
        /// maxOccurs is how often the option may be given, -1 for any number; it is not checked.
        /// </summary>
        public OptionAttribute(int maxOccurs, string description)
        {
            Description = description;
        }
    }

    /// <summary>
    /// Marks a member that is not an option, even where the base class made it one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
    public class KillOptionAttribute : Attribute
    {
    }

    public class Options
    {
        // Mono.Options always takes single and double dashes and breaks grouped letters apart.
        public OptionsParsingMode ParsingMode;
        public bool BreakSingleDashManyLettersIntoManyOptions;

        public string[] RemainingArguments = new string[0];

        OptionSet set = new OptionSet();

        /// <summary>
        /// Registers every [Option] member: a bool field is a flag, a method is called when its
        /// option is given, with the value when it takes a string. An option without a long form
        /// also answers to its member's name.
        /// </summary>
        public Options()
        {
            InitializeOtherDefaults();

            foreach (MemberInfo member in GetType().GetMembers())
            {
                OptionAttribute option = (OptionAttribute)Attribute.GetCustomAttribute(member, typeof(OptionAttribute), true);
                if (option == null || member.IsDefined(typeof(KillOptionAttribute), true))
                    continue;

                string prototype = (option.ShortForm != '\0' ? option.ShortForm + "|" : "") + (option.LongForm ?? member.Name);
                FieldInfo field = member as FieldInfo;
                MethodInfo method = member as MethodInfo;

                if (field != null)
                    set.Add(prototype, option.Description, v => field.SetValue(this, v != null));
                else if (method.GetParameters().Length == 0)
                    set.Add(prototype, option.Description, v => Call(method, null));
                else
                    set.Add(prototype + "=", option.Description, v => Call(method, new object[] { v }));
            }
        }

        /// <summary>
        /// A method that answers AbandonProgram ends the program.
        /// </summary>
        void Call(MethodInfo method, object[] args)
        {
            object next = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
            if (next is WhatToDoNext && (WhatToDoNext)next == WhatToDoNext.AbandonProgram)
                Environment.Exit(1);
        }

        protected virtual void InitializeOtherDefaults()
        {
        }

        /// <summary>
        /// Runs the options in command-line order and keeps the other arguments, in order.
        /// </summary>
        public void ProcessArgs(string[] args)
        {
            RemainingArguments = set.Parse(args).ToArray();
        }

        public void DoUsage()
        {
            Console.WriteLine("Usage: {0} [options] arguments", AppDomain.CurrentDomain.FriendlyName);
            set.WriteOptionDescriptions(Console.Out);
        }

        [Option("Show this help list", '?', "help")]
        public virtual WhatToDoNext DoHelp()
        {
            DoUsage();
            return WhatToDoNext.AbandonProgram;
        }

        [Option(1, "Show an additional help list", LongForm = "help2")]
        public virtual WhatToDoNext DoHelp2()
        {
            return DoHelp();
        }
    }
}
