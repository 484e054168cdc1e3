
/*
 * Message codes for a working thread; the exception code is negative, maintenance codes positive.
 */
namespace POSSvr
{
    enum WorkingThreadMessages
    {
        exception = -1,
        maintenanceWarning = 1,
        maintenanceError = 2
    }
}
