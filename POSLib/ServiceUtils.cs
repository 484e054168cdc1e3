using System;
using System.Windows.Forms;

namespace POSLib
{
    public static class ServiceUtils
    {
        /// <summary>
        /// A window program shows a message box; a service, or a process with no display, writes
        /// the message to the console and the trace instead.
        /// </summary>
        public static void ShowMessage(string text, string caption)
        {
            System.Diagnostics.Trace.WriteLine(caption + ": " + text);
            if (Environment.UserInteractive || Application.OpenForms.Count > 0)
            {
                try
                {
                    MessageBox.Show(text, caption);
                    return;
                }
                catch (Exception)
                {
                }
            }
            Console.Error.WriteLine(caption + ": " + text);
        }
    }
}
