/*
 * Exception for composite transaction failures; its message adds details read from the native
 * library's last transaction state at the time the exception is built.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrimerelFisher.Licensing.FlexNet
{
    public class TransactionException : FlexNetException
    {
        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern TransactionError flxActTransactionGetResult();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CompositeTransactionFunction flxActTransactionGetFunctionId();

        [DllImport("BrimerelFisher.Licensing.Interop.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool flxActTransactionGetError(out ActivationError error);

        public TransactionException(string message)
            : base(FormatMessage(message))
        {
            // Reads the result again after the message is built; both reads use the same native
            // last-result call.
            TransactionError = flxActTransactionGetResult();
        }

        public TransactionError TransactionError { get; private set; }

        /// <summary>
        /// For example, "Unable to send transaction request." is followed by the result's text with
        /// its enum name in parentheses, then by "Function: &lt;name&gt;".
        /// </summary>
        private static string FormatMessage(string message)
        {
            var sb = new StringBuilder();

            if (!string.IsNullOrEmpty(message))
            {
                sb.AppendLine(message);
            }

            TransactionError transactionError = flxActTransactionGetResult();

            // A non-success result is described alone; only on success does the message fall back
            // to the detailed activation error, if the native library provides one.
            if (transactionError != TransactionError.Success)
            {
                sb.AppendFormat("{0} ({1})\n", EnumToMessageConverter.ToMessage(transactionError, false), transactionError);
            }
            else if (flxActTransactionGetError(out var error))
            {
                sb.AppendFormat("Major Error: {0} (Code={1})\nMinor Error: {2}\nSystem Error: {3}", EnumToMessageConverter.ToMessage(error.MajorError, true),
                                (int)error.MajorError, error.MinorErrorNumber, error.SystemErrorNumber);
            }

            // The failing function's name is appended in either case, unless its text is empty.
            string funcName = GetFunctionName();
            if (!string.IsNullOrEmpty(funcName))
            {
                sb.AppendFormat("Function: {0}\n", funcName);
            }

            return sb.ToString();
        }

        private static string GetFunctionName()
        {
            var func = flxActTransactionGetFunctionId();
            return EnumToMessageConverter.ToMessage(func, false);
        }
    }
}
