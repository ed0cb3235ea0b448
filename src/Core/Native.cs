using System;
using System.Runtime.InteropServices;

namespace AldaLor.Core;

/// <summary>The Windows calls the app makes directly: memory, the system drive's kind, the mouse, the network interfaces.</summary>
internal static class Native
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
        // GlobalMemoryStatusEx rejects the call unless Length holds the struct's size. Here that
        // is 64 bytes: two uints and seven ulongs.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? status : null;
    }

    /// <summary>
    /// Whether physical drive N (0 is the one Windows starts from, as a rule) has a seek penalty,
    /// that is, is a spinning disk. Null when the drive can't be asked.
    /// </summary>
    internal static bool? DriveIncursSeekPenalty(int physicalDrive)
    {
        // Access 0 asks for neither read nor write rights, only enough to send the property query.
        // Sharing read and write keeps the drive open for everyone else.
        var handle = CreateFileW($@"\\.\PhysicalDrive{physicalDrive}", 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        // CreateFileW reports failure as INVALID_HANDLE_VALUE (-1), not as zero.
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
        // The three ints are the first threshold, the second threshold and the acceleration
        // switch. All zero turns acceleration off.
        int[] mouse = on ? new[] { 6, 10, 1 } : new[] { 0, 0, 0 };
        // UpdateIniFile keeps the setting after sign-out, and SendChange tells running windows
        // that it changed.
        SystemParametersInfoW(SpiSetMouse, 0, mouse, SpifUpdateIniFile | SpifSendChange);
    }

    /// <summary>Every network interface in Windows' interface table (GetIfTable2), filter interfaces included.</summary>
    internal static List<NetLink> NetLinks()
    {
        var links = new List<NetLink>();
        // A non-zero status means no table was handed out, so there is nothing to free.
        if (GetIfTable2(out var table) != 0) return links;
        try
        {
            // The table begins with NumEntries, a 32-bit count of the rows that follow.
            var count = Marshal.ReadInt32(table);
            // The marshalled row size is the step between rows. It must equal the native
            // MIB_IF_ROW2, or every row after the first is read from the wrong place.
            var size = Marshal.SizeOf<MibIfRow2>();
            for (var i = 0; i < count; i++)
            {
                // The rows start 8 bytes in: NumEntries is padded to the rows' 8-byte alignment.
                var row = Marshal.PtrToStructure<MibIfRow2>(table + 8 + i * size);
                // Bit 0 of the flags byte is HardwareInterface and bit 1 is FilterInterface.
                links.Add(new NetLink((int)row.InterfaceIndex, row.Alias, row.Description, (int)row.Type, (int)row.PhysicalMediumType,
                    Hardware: (row.InterfaceAndOperStatusFlags & 1) != 0, Filter: (row.InterfaceAndOperStatusFlags & 2) != 0,
                    Up: row.OperStatus == IfOperStatusUp));
            }
        }
        finally { FreeMibTable(table); }
        return links;
    }

    private const uint IfOperStatusUp = 1;
    private const uint FileShareReadWrite = 3, OpenExisting = 3;
    /// <summary>
    /// IOCTL_STORAGE_QUERY_PROPERTY. Property 7 is StorageDeviceSeekPenaltyProperty, and query type
    /// 0 asks for the standard value.
    /// </summary>
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7, PropertyStandardQuery = 0;
    private const uint SpiSetMouse = 0x0004, SpifUpdateIniFile = 0x01, SpifSendChange = 0x02;
    /// <summary>
    /// INVALID_HANDLE_VALUE.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        /// <summary>
        /// The one-byte array stands in for the query's trailing parameter bytes. With padding the
        /// marshalled size comes to 12 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// The descriptor's flag is a one-byte BOOLEAN, so it needs U1 rather than the default
        /// 4-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }

    /// <summary>MIB_IF_ROW2, 1352 bytes; the traffic counters at its end are not read.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MibIfRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public Guid InterfaceGuid;
        /// <summary>
        /// Each string is 257 wide characters: IF_MAX_STRING_SIZE plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string Description;
        public uint PhysicalAddressLength;
        /// <summary>
        /// This covers both the current and the permanent address, 32 bytes each.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] PhysicalAddresses;
        public uint Mtu, Type, TunnelType, MediaType, PhysicalMediumType, AccessType, DirectionType;
        /// <summary>
        /// A single byte of bit flags. Sequential layout pads OperStatus after it back to a 4-byte
        /// boundary.
        /// </summary>
        public byte InterfaceAndOperStatusFlags;
        public uint OperStatus, AdminStatus, MediaConnectState;
        public Guid NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed, ReceiveLinkSpeed;
        /// <summary>
        /// The traffic counters are never read. They are only here so the row size comes to 1352.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)] public ulong[] Counters;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIfTable2(out IntPtr table);

    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(IntPtr memory);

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
