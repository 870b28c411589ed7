namespace BrimerelFisher.Licensing
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A set of utilities for working with Internet-related tasks.
    /// </summary>
    internal static class InternetUtilities
    {
        /// <summary>
        /// Gets a value indicating whether the local system has a valid Internet connection.
        /// </summary>
        /// <returns>A value indicating whether the local system has a valid Internet connection.</returns>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// Gets a value indicating whether the local system has a valid Internet connection.
        /// </summary>
        /// <returns>A value indicating whether the local system has a valid Internet connection.</returns>
        public static bool IsConnected()
        {
            // The description flags are ignored; only the true or false result is used.
            int desc;
            
            // The second argument is reserved and must be zero.
            return InternetGetConnectedState(out desc, 0);
        }
    }
}
