using System.Security.Principal;

namespace POSSvr
{
    public static class UacHelper
    {
        /// <summary>
        /// True when the program runs with administrator rights.
        /// </summary>
        public static bool IsProcessElevated
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
