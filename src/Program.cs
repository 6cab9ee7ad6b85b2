namespace ZENMEREX.TelreVia.OfflinePackageInstaller
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Main class for any download salience data files.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main program entry for salience data download utility.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        static void Main(string[] args)
        {
            // Resolve assemblies that should appear to be embedded in the main executable.
            ResolveAssemblies();

            // Run the installer
            Installer installer = new Installer(Console.Write);

            // Parse failures print usage text and return without installing. Installation errors
            // are logged, not rethrown.
            installer.Run(args);
        }

        /// <summary>
        /// Resolves the assemblies.
        /// </summary>
        private static void ResolveAssemblies()
        {
            // Exceptions like file not found or bad images don't look nice so check first.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                string name = new AssemblyName(args.Name).Name;
                // The resource name must match the default namespace, a "Resources" folder and the
                // assembly's simple name with ".dll" added.
                string resourceName = string.Format("{0}.Resources.{1}.dll", "ZENMEREX.TelreVia.OfflinePackageInstaller", name);

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        byte[] assemblyData = new byte[stream.Length];
                        // A single read is assumed to fill the whole buffer. The stream length
                        // sizes that buffer.
                        stream.Read(assemblyData, 0, assemblyData.Length);

                        return Assembly.Load(assemblyData);
                    }

                    // Throwing here, rather than returning null, turns an assembly that is neither
                    // on disk nor embedded into a failure with a clear message.
                    throw new ApplicationException("Failed to load assembly");
                }
            };
        }
    }
}
