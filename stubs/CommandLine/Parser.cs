// STAND-IN: a small working replacement for the 1.9 API of the CommandLineParser package, which
// Options.cs and Installer.Run call. NuGet serves that package only from 2.x on, which has none
// of these members, so only the members that the installer uses are written here.
namespace CommandLine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Marks a list property that takes the values following its option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionListAttribute : Attribute
    {
        public OptionListAttribute(char shortName, string longName)
        {
            this.ShortName = shortName;
            this.LongName = longName;
        }

        public char ShortName { get; }

        public string LongName { get; }

        public bool Required { get; set; }

        public object DefaultValue { get; set; }

        public string HelpText { get; set; }
    }

    /// <summary>
    /// Marks the method that returns the usage text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
    }

    /// <summary>
    /// Fills an options object from command line arguments.
    /// </summary>
    public class Parser
    {
        public static readonly Parser Default = new Parser();

        /// <summary>
        /// Puts each value after an option into that option's list, in order. On --help, an unknown
        /// option, a value that follows no option or an option without a value, it writes the usage
        /// text to standard output and returns false.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var lists = options.GetType().GetProperties()
                .Select(property => (Property: property, Option: property.GetCustomAttribute<OptionListAttribute>()))
                .Where(list => list.Option != null)
                .ToList();

            foreach (var list in lists)
            {
                list.Property.SetValue(options, list.Option.DefaultValue);
            }

            IList<string> values = null;
            bool parsed = true;

            foreach (string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    var list = lists.FirstOrDefault(l => arg == "-" + l.Option.ShortName || arg == "--" + l.Option.LongName);
                    if (list.Property == null || values?.Count == 0)
                    {
                        parsed = false;
                        break;
                    }

                    values = new List<string>();
                    list.Property.SetValue(options, values);
                }
                else if (values == null)
                {
                    parsed = false;
                    break;
                }
                else
                {
                    values.Add(arg);
                }
            }

            if (!parsed || values?.Count == 0)
            {
                MethodInfo usage = options.GetType().GetMethods().First(method => method.IsDefined(typeof(HelpOptionAttribute)));
                Console.Write(usage.Invoke(options, null));
                return false;
            }

            return true;
        }
    }
}
