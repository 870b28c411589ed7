namespace BrimerelFisher.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Methods for loading unmanaged assemblies.
    /// </summary>
    internal static class InteropAssemblyLoader
    {
        private const string X64SubDirectory = "x64";
        private const string X86SubDirectory = "x86";

        /// <summary>
        /// Method to load libraries manually. 
        /// </summary>
        /// <param name="fileName">The name of the file to be loaded.</param>
        /// <param name="reservedNull">Reserved. Must be <see cref="IntPtr.Zero"/>.</param>
        /// <param name="flags">The actions to be taken when loading the module.</param>
        /// <returns>The module handle, unless LOAD_LIBRARY_AS_DATAFILE(_EXCLUSIVE) flag is passed in, in which case
        /// it returns an HINSTANCE for loading resources as a data file.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr reservedNull, uint flags);

        /// <summary>
        /// Gets the program directory, which contains subdirectories with the native interop libraries.
        /// </summary>
        /// <returns>The path to the program directory.</returns>
        private static string GetProgramDirectoryPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Gets the path to the directory containing the libraries for interop.
        /// </summary>
        /// <returns>The path to the interop libraries directory.</returns>
        private static string GetInteropDirectoryPath()
        {
            // The subfolder follows the bitness of the process, not of the OS, so a 32-bit process
            // on 64-bit Windows loads from x86.
            return Path.Combine(GetProgramDirectoryPath(), Environment.Is64BitProcess ? X64SubDirectory : X86SubDirectory);
        }

        /// <summary>
        /// Loads an interop assembly from the appropriate directory, depending on whether
        /// the current process is 32/64-bit.
        /// </summary>
        /// <param name="filename">The filename of the assembly to load, including extension.</param>
        /// <param name="throwOnFailure">A value indicating whether to throw an exception if the library load fails.</param>
        /// <returns>A value indicating whether the library was loaded successfully.</returns>
        public static bool Load(string filename, bool throwOnFailure = true)
        {
            var fullPath = Path.Combine(GetInteropDirectoryPath(), filename);
            // This stays empty when the first load works, so the error message shows an empty
            // second path only if that case ever reaches the throw.
            var defaultPath = string.Empty;

            // Flags of zero load the library the same way as LoadLibrary, so its dependencies are
            // resolved by the normal search order.
            var handle = LoadLibraryEx(fullPath, IntPtr.Zero, 0);

            // If the library is not found in the bitness subfolder, the program folder itself is
            // tried next.
            if (handle == IntPtr.Zero)
            {
                // try default location
                defaultPath = Path.Combine(GetProgramDirectoryPath(), filename);
                handle = LoadLibraryEx(defaultPath, IntPtr.Zero, 0);
            }

            // When throwOnFailure is false, failure shows up only in the returned value.
            if (throwOnFailure && handle == IntPtr.Zero)
            {
                throw new ApplicationException(string.Format("Failed to load library \"{0}\" or \"{1}\".", fullPath, defaultPath));
            }

            return handle != IntPtr.Zero;
        }

        /// <summary>
        /// Gets a value indicating whether a module matches a given (non-full path) module name.
        /// </summary>
        /// <param name="module">The module to query.</param>
        /// <param name="moduleName">The module name to test against.</param>
        /// <returns>A value indicating whether the supplied module matches the given module name.</returns>
        private static bool IsModule(ProcessModule module, string moduleName)
        {
            // A name matches with or without its extension, ignoring case, so "foo" and "foo.dll"
            // both match foo.dll.
            return module != null
                && moduleName != null
                && (module.ModuleName.Equals(moduleName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(module.ModuleName), moduleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets an enumerable of currently-loaded process modules matching the supplied module names.
        /// </summary>
        /// <param name="moduleNames">The module names to search for.</param>
        /// <returns>An enumerable of currently-loaded process modules matching the supplied module names.</returns>
        public static IEnumerable<ProcessModule> GetModules(params string[] moduleNames)
        {
            // A null or empty list gives an empty sequence. A module that matches more than one of
            // the names is returned once for each of those names.
            if (moduleNames != null && moduleNames.Length > 0)
            {
                var currentProcess = Process.GetCurrentProcess();

                foreach (var moduleName in moduleNames)
                {
                    foreach (var module in currentProcess.Modules)
                    {
                        if (IsModule((ProcessModule)module, moduleName))
                        {
                            yield return (ProcessModule)module;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a module with the given module name is currently loaded.
        /// </summary>
        /// <param name="moduleName">The name of the module to search for.</param>
        /// <returns>A value indicating whether a module with the given module name is currently loaded.</returns>
        public static bool IsLoaded(string moduleName)
        {
            return GetModules(moduleName).Any();
        }
    }
}
