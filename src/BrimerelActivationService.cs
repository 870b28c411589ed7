using BrimerelFisher.Licensing.FlexNet;

namespace BrimerelFisher.Licensing
{
    /// <summary>
    /// Static entry point that registers this product with the activation service and removes it
    /// again; every call passes the same company and product names.
    /// </summary>
    public static class BrimerelActivationService
    {
        private const string CompanyName = "Brimerel";
        private const string ProductName = "Licensing";

        static BrimerelActivationService()
        {
            // Runs once, before the first use of any member, so both interop modules are loaded
            // before Install or UnInstall reaches the installer.
            InteropAssemblyLoader.Load(InteropModuleNames.InstallerModuleName, true);
            InteropAssemblyLoader.Load(InteropModuleNames.FnpCommsSoapModuleName, true);
        }

        public static void Install(ILoggerFacade logger = null)
        {
            ActivationServiceInstaller.Install(CompanyName, ProductName, logger);
        }

        /// <summary>
        /// Uninstalls the activation service.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <remarks>
        /// This operation should be called by a product's uninstall routine during
        /// product software removal. This operation detects whether the activation
        /// service is being used by the product software being uninstalled and whether
        /// there are any remaining instances of the activation service being used
        /// by other product software. If the product software is not using the
        /// activation service and there are no other instances of the activation
        /// service being used by other software the activation service will
        /// uninstalled; otherwise, the activation service will be left untouched.
        /// </remarks>
        public static void UnInstall(ILoggerFacade logger = null)
        {
            // Whether the service is actually removed is decided inside the installer call; this
            // method only supplies the fixed company and product names.
            ActivationServiceInstaller.UnInstall(CompanyName, ProductName, logger);
        }
    }
}
