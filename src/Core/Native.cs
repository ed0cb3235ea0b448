using System;
using System.Runtime.InteropServices;

namespace AldaLor.Core;

/// <summary>The Windows calls the app makes directly: memory, the system drive's kind, the mouse.</summary>
internal static partial class Native
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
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

    /// <summary>Physical memory in use and in all, or null if Windows won't say.</summary>
    internal static MemoryStatusEx? GetMemoryStatus()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? status : null;
    }

    /// <summary>
    /// Whether physical drive N (0 is the one Windows starts from, as a rule) has a seek penalty,
    /// that is, is a spinning disk. Null when the drive can't be asked.
    /// </summary>
    internal static bool? DriveIncursSeekPenalty(int physicalDrive)
    {
        var handle = CreateFileW($@"\\.\PhysicalDrive{physicalDrive}", 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle == InvalidHandle) return null;
        try
        {
            var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
            var answer = new DeviceSeekPenaltyDescriptor();
            return DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                       ref answer, Marshal.SizeOf<DeviceSeekPenaltyDescriptor>(), out _, IntPtr.Zero)
                ? answer.IncursSeekPenalty
                : null;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Turns "Enhance pointer precision" on (thresholds 6 and 10) or off, and saves it for the user.</summary>
    internal static void SetMouseAcceleration(bool on)
    {
        int[] mouse = on ? new[] { 6, 10, 1 } : new[] { 0, 0, 0 };
        SystemParametersInfoW(SpiSetMouse, 0, mouse, SpifUpdateIniFile | SpifSendChange);
    }

    private const uint FileShareReadWrite = 3, OpenExisting = 3;
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7, PropertyStandardQuery = 0;
    private const uint SpiSetMouse = 0x0004, SpifUpdateIniFile = 0x01, SpifSendChange = 0x02;
    private static readonly IntPtr InvalidHandle = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(IntPtr device, uint code, ref StoragePropertyQuery input, int inputSize,
        ref DeviceSeekPenaltyDescriptor output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfoW(uint action, uint param, int[] value, uint winIni);
}
