/*
 * Finds the process that owns an IPv4 TCP listener on a given port, using the Windows owner-PID
 * listener table from iphlpapi. The table is fetched with two calls, one to learn its size and one
 * to fill an unmanaged buffer. Rows are checked to fit the buffer before they are read.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace TeamTunnel.Runtime;

internal static class TrafficPortOwner
{
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetExtendedTcpTable(
        nint table,
        ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        uint addressFamily,
        uint tableClass,
        uint reserved);

    /// <summary>Return the owning process id of the IPv4 loopback or wildcard listener on the port.</summary>
    internal static int? GetListenerPid(int port)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        var size = 0;
        const uint insufficientBuffer = 122; // ERROR_INSUFFICIENT_BUFFER
        // A call with no buffer is expected to fail with ERROR_INSUFFICIENT_BUFFER and report the
        // required size; a size below 4 bytes or above 4 MiB is treated as an error.
        var probe = GetExtendedTcpTable(
            System.IntPtr.Zero,
            ref size,
            false,
            AddressFamily.InterNetwork,
            TableClass.OwnerPidListener,
            0);
        if (probe != insufficientBuffer || size < 4 || size > 4_194_304)
            throw new IOException("无法核对本地统计接口的所属进程。");
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The allocated length is kept apart because the second call may change size.
            var bufferSize = size;
            if (GetExtendedTcpTable(
                    buffer,
                    ref size,
                    false,
                    AddressFamily.InterNetwork,
                    TableClass.OwnerPidListener,
                    0) != 0)
            {
                throw new IOException("无法核对本地统计接口的所属进程。");
            }
            var count = Marshal.ReadInt32(buffer);
            var offset = Marshal.OffsetOf<TcpTable>(nameof(TcpTable.FirstRow)).ToInt32();
            var rowSize = Marshal.SizeOf<TcpRow>();
            // The table is a 32-bit row count followed by the rows. The check uses long arithmetic
            // so a huge count cannot overflow past the buffer length.
            if (count < 0 || offset + (long)count * rowSize > bufferSize)
                throw new IOException("本地统计接口进程表无效。");
            for (var index = 0; index < count; index++)
            {
                var row = Marshal.PtrToStructure<TcpRow>(buffer + offset + index * rowSize);
                // The port sits in network byte order in the low 16 bits. Example: 8080 is stored
                // as 0x901F, and (0x1F << 8) | 0x90 gives 0x1F90, which is 8080.
                var rowPort = ((int)row.LocalPort & 0xFF) << 8 |
                    (int)(row.LocalPort >> 8 & 0xFF);
                if (row.State == TcpState.Listen && rowPort == port &&
                    (row.LocalAddress == 0 || row.LocalAddress == 0x0100007F))
                {
                    // The checked cast throws if a process id exceeds int.MaxValue.
                    return checked((int)row.OwningPid);
                }
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// These constants are the Windows values AF_INET, TCP_TABLE_OWNER_PID_LISTENER and
    /// MIB_TCP_STATE_LISTEN.
    /// </summary>
    private static class AddressFamily
    {
        public const uint InterNetwork = 2;
    }

    private static class TableClass
    {
        public const uint OwnerPidListener = 3;
    }

    private static class TcpState
    {
        public const uint Listen = 2;
    }

    /// <summary>
    /// Mirrors MIB_TCPROW_OWNER_PID as six 32-bit fields in declaration order.
    /// </summary>
    private struct TcpRow
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }

    /// <summary>
    /// Used only to compute where the first row starts after the count.
    /// </summary>
    private struct TcpTable
    {
        public uint Count;
        public TcpRow FirstRow;
    }
}
