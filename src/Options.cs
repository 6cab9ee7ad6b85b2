/*
 * Receives the parsed command-line values and supplies the usage text the parser prints when help
 * is requested.
 */
namespace ZENMEREX.TelreVia.OfflinePackageInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;

    using CommandLine;

    // Define a class to receive parsed values  
    class Options
    {
        /// <summary>
        /// Left null when -i is absent, which makes the installer fall back to every
        /// SalienceData_*.zip in the current directory.
        /// </summary>
        [OptionList('i', "input", Required = false, DefaultValue = null, HelpText = "Input files to be installed.")]
        public IList<string> InputFiles { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            StringBuilder usage = new StringBuilder();

            // The version shown is read from the running assembly's metadata.
            usage.AppendLine(string.Format("Offline Package Installer v{0}", Assembly.GetExecutingAssembly().GetName().Version));
            usage.AppendLine("Usage:");
            usage.AppendLine("OfflinePackageInstaller.exe -i SalienceData_en-US.zip SalienceData_de-DE.zip");

            return usage.ToString();
        }
    }
}
