/*
 * The memory part of SystemInfoDataService: total, available and used physical memory in GB, and
 * the used share in percent, from Windows' GlobalMemoryStatusEx.
 */
using System.Runtime.InteropServices;
using N90.Client.Models;

namespace N90.Client.Services
{
    public partial class SystemInfoDataService
    {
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
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>
        /// Leaves the fields as they are when Windows gives no answer.
        /// </summary>
        private void GetMemoryInfo(SystemInfoData data)
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref status)) return;

            const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;
            data.RAMTotal = status.TotalPhys / BytesPerGb;
            data.RAMAvailable = status.AvailPhys / BytesPerGb;
            data.RAMUsed = data.RAMTotal - data.RAMAvailable;
            data.RAMUsage = data.RAMTotal > 0 ? data.RAMUsed / data.RAMTotal * 100 : 0;
        }
    }
}
