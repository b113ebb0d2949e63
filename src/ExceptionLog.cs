/*
 * Writes exception reports to log.txt in the application base directory and then notifies
 * OnException subscribers. Each report holds the machine name, an invariant-culture timestamp, the
 * caller's message and the whole chain of inner exceptions.
 */
namespace PokerGameServer
{
    using System;
    using System.Globalization;
    using System.Text;

    public static class ExceptionLog
    {
        #region Constants

        private const string LogFileFilename = "log.txt";

        #endregion

        #region Delegates

        public delegate void OnExceptionHandler(string msg, Exception ex, bool critical);

        public static event OnExceptionHandler OnException;

        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// Logs an exception
        /// </summary>
        public static void Log(string message, Exception ex, bool critical = false)
        {
            // Any failure while building or writing the report, or inside a listener, is swallowed
            // by the empty catch.
            try
            {
                var sb = new StringBuilder();

                sb.AppendLine("-------------------------------------------" + Environment.MachineName);
                sb.AppendLine("Exception occured on " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(message);
                DumpException(sb, ex);
                Logfile.Log(AppDomain.CurrentDomain.BaseDirectory + LogFileFilename, "{0}", sb.ToString());
                OnExceptionHandler exceptionListeners = OnException;
                if (exceptionListeners != null)
                {
                    exceptionListeners(message, ex, critical);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Appends the message, the type and the stack trace, then recurses into the inner
        /// exception; a null exception adds nothing. An exception created but never thrown, like
        /// the one ReceiveCallback logs for unknown types, has no stack trace, so only its first
        /// line appears.
        /// </summary>
        private static void DumpException(StringBuilder sb, Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            sb.AppendLine(string.Format("{0} [{1}]", ex.Message, ex.GetType()));
            if (ex.StackTrace != null)
            {
                sb.AppendLine(ex.StackTrace);
            }

            if (ex.InnerException == null)
            {
                return;
            }

            sb.AppendLine("[Inner exception]");
            DumpException(sb, ex.InnerException);
        }

        #endregion
    }
}
