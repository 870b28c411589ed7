using System;
using System.Diagnostics;
using System.Globalization;
using BrimerelFisher.Licensing.Properties;

namespace BrimerelFisher.Licensing
{
    /// <summary>
    /// Provides a series of simply helper methods for validate method input
    /// arguments.
    /// </summary>
    internal static class Requires
    {
        /// <summary>
        /// Requires the specified value not to be <see langword="null"/>.
        /// </summary>
        /// <typeparam name="T">The type.</typeparam>
        /// <param name="value">The value to verify.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
        [DebuggerStepThrough]
        public static void NotNull<T>(T value, string parameterName)
            where T : class
        {
            // The class constraint limits T to reference types, so a null test is meaningful for
            // every T.
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// Requires the specified value not to be <see langword="null"/> and not to be <see cref="String.Empty"/>.
        /// </summary>
        /// <param name="value">The value to verify.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentException">The specified value contains no characters, that is, the value is <see cref="String.Empty"/>.  </exception>
        [DebuggerStepThrough]
        public static void NotNullOrEmpty(string value, string parameterName)
        {
            // A null value throws ArgumentNullException before the length test; a whitespace-only
            // string passes.
            NotNull(value, parameterName);

            if (value.Length == 0)
            {
                // The message text comes from the resource string, formatted with the parameter
                // name under the current culture.
                throw new ArgumentException(
                    string.Format(
                    CultureInfo.CurrentCulture,
                    Resources.ArgumentException_EmptyString, parameterName),
                    parameterName);
            }
        }
    }
}
