/*
 * Command-line caller that creates a licence manager for the server URL in args[0]. It prints the
 * manager's version, its virtual-machine flag and its internet check. Depending on the argument
 * count, it then loads a trial ASR file, lists every product licence and tries an online
 * activation. The manager is disposed when the using block ends, including when an uncaught
 * exception leaves Main.
 */
using System;
using System.IO;
using BrimerelFisher.Licensing;
using BrimerelFisher.Licensing.FlexNet;

// A caller of the library. Usage:
//   Example <server-url> [trial-asr-file] [<product-id> <activation-code>]
// The activation library keeps its trusted storage in the current folder.
internal static class Program
{
    private sealed class ConsoleLogger : ILoggerFacade
    {
        /// <summary>
        /// Only categories ordered at or above Information pass, so this depends on the numeric
        /// order of LogCategory's members.
        /// </summary>
        public bool IsEnabled(LogCategory category) => category >= LogCategory.Information;

        public void Log(string message, LogCategory category)
        {
            if (IsEnabled(category))
                Console.WriteLine("[{0}] {1}", category, category == LogCategory.Error ? message.Split('\n')[0] : message);
        }
    }

    private static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 4)
        {
            Console.Error.WriteLine("usage: Example <server-url> [trial-asr-file] [<product-id> <activation-code>]");
            return 2;
        }

        var options = new LicenseServerCommunicationOptions { ServerUri = args[0], ServerTimeoutSeconds = 10 };
        using (var manager = new LicenseManagerFactory().CreateLicenseManager(options, new ConsoleLogger()))
        {
            Console.WriteLine("Version: {0}", manager.Version);
            Console.WriteLine("IsVirtualMachine: {0}", manager.IsVirtualMachine);
            Console.WriteLine("IsInternetAvailable: {0}", manager.IsInternetAvailable());

            // An even count means args[1] is the trial file: 2 is URL plus trial, and 4 is URL,
            // trial, product and code. A count of 3 is URL, product and code with no trial file.
            if (args.Length % 2 == 0)
            {
                try
                {
                    manager.ActivateTrialLicense(File.ReadAllText(args[1]));
                }
                catch (ActivateTrialLicenseException e)
                {
                    Console.WriteLine("Trial not loaded: {0}", e.Message.Split('\n')[0]);
                }
            }

            // Passing true lists licences that are not valid as well as valid ones.
            foreach (var license in manager.GetAllProductLicenses(true))
                Console.WriteLine(license);

            if (args.Length >= 3)
            {
                // The handler is subscribed before ActivateOnline so that every progress step of
                // the request is printed.
                manager.StatusUpdate += (sender, e) => Console.WriteLine("Progress: {0}", e.NewStatusDescription);
                try
                {
                    // Taking the last two arguments picks the product id and activation code
                    // whether there are 3 or 4 arguments.
                    manager.ActivateOnline(args[args.Length - 2], args[args.Length - 1]);
                    Console.WriteLine("Activated {0}.", args[args.Length - 2]);
                }
                catch (LicenseManagerException e)
                {
                    Console.WriteLine("Activation refused: {0}", e.Message);
                }
            }
        }
        // A refused activation or a failed trial load still exits with 0; only a wrong argument
        // count gives 2.
        return 0;
    }
}
