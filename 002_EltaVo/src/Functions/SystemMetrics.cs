using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EltaVo.Functions
{
    /// <summary>
    /// Measures this machine for the Discord dashboard and /stats: CPU, memory and disk use in percent
    /// (0-100). Windows is read through kernel32, other systems through /proc; what cannot be read is 0.
    /// </summary>
    public class SystemMetrics
    {
        private ulong _lastIdle;
        private ulong _lastTotal;
        private DateTime _lastSample = DateTime.MinValue;

        /// <summary>Physical memory in bytes, set by <see cref="GetRAMStaticInfo"/>.</summary>
        public ulong RAMTotalSize { get; private set; }

        /// <summary>Size in bytes of the drive holding the servers, set by <see cref="GetDiskStaticInfo"/>.</summary>
        public ulong DiskTotalSize { get; private set; }

        /// <summary>Takes the first CPU time sample, so the next usage reading covers the time since.</summary>
        public void GetCPUStaticInfo()
        {
            if (ReadCpuTimes(out _lastIdle, out _lastTotal)) _lastSample = DateTime.UtcNow;
        }

        public void GetRAMStaticInfo() => RAMTotalSize = ReadMemory(out _);

        public void GetDiskStaticInfo()
        {
            try { DiskTotalSize = (ulong)GetDrive().TotalSize; }
            catch (Exception) { DiskTotalSize = 0; }
        }

        /// <summary>CPU use since the previous sample; waits until at least half a second has passed.</summary>
        public double GetCPUUsage()
        {
            if (_lastSample == DateTime.MinValue) GetCPUStaticInfo();
            var wait = TimeSpan.FromMilliseconds(500) - (DateTime.UtcNow - _lastSample);
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);

            if (!ReadCpuTimes(out ulong idle, out ulong total) || total <= _lastTotal) return 0;
            double busy = (total - _lastTotal) - Math.Min(idle - _lastIdle, total - _lastTotal);
            double usage = 100.0 * busy / (total - _lastTotal);
            _lastIdle = idle;
            _lastTotal = total;
            _lastSample = DateTime.UtcNow;
            return usage;
        }

        public double GetRAMUsage()
        {
            ulong total = ReadMemory(out ulong available);
            return total == 0 ? 0 : 100.0 * (total - Math.Min(available, total)) / total;
        }

        public double GetDiskUsage()
        {
            try
            {
                var drive = GetDrive();
                return drive.TotalSize == 0 ? 0 : 100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>For example " 37% (11.8/31.9 GB)".</summary>
        public static string GetMemoryRatioString(double usage, ulong totalSize) => GetRatioString(usage, totalSize);

        public static string GetDiskRatioString(double usage, ulong totalSize) => GetRatioString(usage, totalSize);

        private static string GetRatioString(double usage, ulong totalSize)
        {
            string percent = $"{(int)usage,3}%";
            if (totalSize == 0) return percent;
            double totalGb = totalSize / (1024.0 * 1024.0 * 1024.0);
            return $"{percent} ({totalGb * usage / 100:0.0}/{totalGb:0.0} GB)";
        }

        private static DriveInfo GetDrive() => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ServerPath.GetServersRoot()))!);

        /// <summary>Idle and total CPU time since boot, in the system's own units.</summary>
        private static bool ReadCpuTimes(out ulong idle, out ulong total)
        {
            idle = total = 0;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // The kernel time includes the idle time.
                    if (!GetSystemTimes(out long idleTime, out long kernelTime, out long userTime)) return false;
                    idle = (ulong)idleTime;
                    total = (ulong)(kernelTime + userTime);
                    return true;
                }

                // "cpu  user nice system idle iowait irq softirq steal ..."; idle and iowait count as idle.
                string line = File.ReadLines("/proc/stat").First();
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
                idle = fields[3] + fields[4];
                total = fields.Aggregate((sum, value) => sum + value);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Physical memory in bytes (0 when unknown), with the available part.</summary>
        private static ulong ReadMemory(out ulong available)
        {
            available = 0;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                    if (!GlobalMemoryStatusEx(ref status)) return 0;
                    available = status.AvailPhys;
                    return status.TotalPhys;
                }

                // "MemTotal:       16318380 kB"
                var meminfo = File.ReadLines("/proc/meminfo")
                    .Select(l => l.Split(':'))
                    .Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => ulong.Parse(p[1].Replace("kB", "").Trim()) * 1024);
                available = meminfo.GetValueOrDefault("MemAvailable");
                return meminfo.GetValueOrDefault("MemTotal");
            }
            catch (Exception) { return 0; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    }
}
