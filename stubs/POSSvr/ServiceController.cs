// Stands in for System.ServiceProcess.ServiceController as the configuration window (FormServer)
// uses it. Under Mono its Status, Refresh and Start throw NotImplementedException, and there is no
// Windows Service Control Manager: here the service is run by Mono's service host,
// "mono-service -l:POSSvr.lock POSSvr.exe", from the exe folder. The host writes its pid into the
// lock file; Stop sends it SIGTERM (kill), which stops the service; the status follows that pid.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace POSSvr
{
    public class ServiceController
    {
        private readonly string exeDir;
        private readonly string lockFile;
        private ServiceControllerStatus? status;
        private DateTime startRequested = DateTime.MinValue;
        private int pidBeforeStart;
        private int stopRequestedPid;

        /// <summary>
        /// The name is not used: there is one service, the one in this program's exe.
        /// </summary>
        public ServiceController(string name)
        {
            exeDir = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            lockFile = Path.Combine(exeDir, "POSSvr.lock");
        }

        /// <summary>
        /// As the real one, the status is read once and kept until Refresh.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null) status = ReadStatus();
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        /// <summary>
        /// Starts the service host in the background; it reports Running once its pid is in the lock file.
        /// </summary>
        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot start the service: it is not stopped.");
            }
            // The host refuses to start over a lock file, which a host that was killed leaves behind.
            File.Delete(lockFile);
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " POSSvr.exe");
            info.UseShellExecute = false;
            info.WorkingDirectory = exeDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            pidBeforeStart = ReadPid();
            using (Process host = Process.Start(info))
            {
                host.WaitForExit();
            }
            startRequested = DateTime.Now;
            stopRequestedPid = 0;
            status = null;
        }

        public void Stop()
        {
            int pid = ReadPid();
            if (!IsAlive(pid))
            {
                throw new InvalidOperationException("Cannot stop the service: it is not running.");
            }
            using (Process kill = Process.Start("kill", pid.ToString()))
            {
                kill.WaitForExit();
            }
            stopRequestedPid = pid;
            startRequested = DateTime.MinValue;
            status = null;
        }

        /// <summary>
        /// Throws System.ServiceProcess.TimeoutException when the status is not reached in time.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        private ServiceControllerStatus ReadStatus()
        {
            int pid = ReadPid();
            if (IsAlive(pid))
            {
                return pid == stopRequestedPid ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
            // The host forks into the background and writes its pid a moment later; a host that
            // wrote it and ended since has stopped.
            if (pid == pidBeforeStart && (DateTime.Now - startRequested).TotalSeconds < 10)
            {
                return ServiceControllerStatus.StartPending;
            }
            return ServiceControllerStatus.Stopped;
        }

        private int ReadPid()
        {
            int pid;
            try
            {
                return File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) ? pid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>
        /// A pid counts only while its process is still a mono-service host, so a stale lock file
        /// whose pid was reused reads as stopped.
        /// </summary>
        private static bool IsAlive(int pid)
        {
            string cmdline = "/proc/" + pid + "/cmdline";
            try
            {
                return pid > 0 && File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("mono-service");
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
