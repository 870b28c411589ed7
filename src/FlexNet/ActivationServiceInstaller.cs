/*
 * Installs and uninstalls the native activation service for a publisher and product through
 * FNP_Act_Installer.dll. Each operation calls the native routine and then reads its extended
 * status code, which decides both whether to throw and what to log.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimerelFisher.Licensing.FlexNet
{
    internal static class ActivationServiceInstaller
    {
        /// <summary>
        /// The native routines return a byte, and only 1 counts as success.
        /// </summary>
        private const uint Success = 1;

        [DllImport("FNP_Act_Installer.dll", EntryPoint = "fnpActSvcInstallWin", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte FnpActSvcInstallWin([In] string publisher, [In] string product);

        [DllImport("FNP_Act_Installer.dll", EntryPoint = "fnpActSvcUninstallWin", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte FnpActSvcUninstallWin([In] string publisher, [In] string product);

        [DllImport("FNP_Act_Installer.dll", EntryPoint = "fnpActSvcGetLastErrorWin", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern InstallationCode FnpActSvcGetLastErrorWin();

        public static void Install(string companyName, string productName, ILoggerFacade logger = null)
        {
            try
            {
                bool isInstalled = FnpActSvcInstallWin(companyName, productName) == Success;
                InstallationCode lastError = FnpActSvcGetLastErrorWin();

                // A failed call is fatal only when the status sorts below
                // InstallationCode.Upgraded in enum order; Upgraded and later codes let the
                // install go on to logging.
                if (!isInstalled && lastError < InstallationCode.Upgraded)
                {
                    throw new InstallException(lastError);
                }

                // Routine outcomes (no extended info, an acceptable version already present, no
                // upgrade needed) are not logged; other codes are logged as plain text, not error
                // text.
                if (logger != null && lastError != InstallationCode.NoExtendedInfo && 
                    lastError != InstallationCode.AcceptableVersionInstalled && 
                    lastError != InstallationCode.NoUpgradeRequired)
                {
                    logger.LogInformation("Activation Service Installation: " + EnumToMessageConverter.ToMessage(lastError, false));
                }
            }
            catch (Exception e)
            {
                // Every exception, including the InstallException raised above, is rewrapped with
                // this generic message and kept as the inner exception.
                throw new InstallException("Error occurred during the installation of the activation service.", e);
            }
        }

        public static void UnInstall(string companyName, string productName, ILoggerFacade logger = null)
        {
            bool isUninstalled = FnpActSvcUninstallWin(companyName, productName) == Success;
            InstallationCode lastError = FnpActSvcGetLastErrorWin();

            // Unlike Install, any failure here throws directly with the status code and is not
            // rewrapped.
            if (!isUninstalled)
            {
                throw new InstallException(lastError);
            }

            if (logger != null && lastError != InstallationCode.NoExtendedInfo)
            {
                logger.LogInformation("Activation Service UnInstallation: " + EnumToMessageConverter.ToMessage(lastError, false));
            }
        }
    }
}
