using System;
using System.IO;
using System.Text;

namespace POSLib
{
    /// <summary>
    /// Writes dated log files, log_yyyy-MM-dd.txt, into its log folder.
    /// </summary>
    public class Trace
    {
        private static readonly object fileLock = new object();
        private readonly string logFolder;

        public Trace(string logFolder)
        {
            this.logFolder = logFolder;
            Directory.CreateDirectory(logFolder);
        }

        private string LogFile
        {
            get { return logFolder + "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"; }
        }

        public void WriteLine(string text)
        {
            System.Diagnostics.Trace.WriteLine(text);
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the exception with its stack; the returned text, the message and the log file, is
        /// what callers show to users.
        /// </summary>
        public virtual string WriteException(string log, Exception e)
        {
            StringBuilder sb = new StringBuilder();
            GetStackTrace(e, ref sb);
            WriteLine(log + Environment.NewLine + sb.ToString());
            return e.Message + " (" + LogFile + ")";
        }

        /// <summary>
        /// Appends the type, message and stack of the exception and of each inner exception.
        /// </summary>
        protected void GetStackTrace(Exception e, ref StringBuilder sb)
        {
            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
        }
    }
}
