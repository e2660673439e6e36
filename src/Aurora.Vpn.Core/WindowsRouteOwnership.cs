/*
 * Turns routes stored as strings into native route rows, using an explicit sockaddr-style union in
 * which the IPv4 and IPv6 fields overlap.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Aurora.Vpn;

[StructLayout(LayoutKind.Explicit, Size = 28)]
public struct SockaddrInet
{
    [FieldOffset(0)] public ushort Family;
    [FieldOffset(4)] public uint V4;
    [FieldOffset(8)] public ulong V6Low;
    [FieldOffset(16)] public ulong V6High;
    [FieldOffset(24)] public uint Scope;
    /// <summary>
    /// Family 2 marks four-byte addresses and 23 marks the rest, and bytes 2 and 3 stay zero.
    /// BitConverter reads and writes in the same machine byte order, so the address bytes keep
    /// their network order in memory.
    /// </summary>
    public static SockaddrInet From(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4
            ? new SockaddrInet { Family = 2, V4 = BitConverter.ToUInt32(bytes) }
            : new SockaddrInet { Family = 23, V6Low = BitConverter.ToUInt64(bytes), V6High = BitConverter.ToUInt64(bytes, 8), Scope = (uint)address.ScopeId };
    }
    /// <summary>
    /// Any family other than 2, including a zeroed struct, decodes as IPv6.
    /// </summary>
    public IPAddress Address => Family == 2
        ? new IPAddress(BitConverter.GetBytes(V4))
        : new IPAddress([.. BitConverter.GetBytes(V6Low), .. BitConverter.GetBytes(V6High)], Scope);
}

public sealed record OwnedRoute(ulong Luid, uint Index, string Prefix, byte Length, string Gateway, uint Metric)
{
    /// <summary>
    /// Built anew on each read; IPAddress.Parse throws FormatException for a malformed prefix or
    /// gateway.
    /// </summary>
    public RouteRow Row => new()
    {
        Luid = Luid,
        Index = Index,
        Prefix = SockaddrInet.From(IPAddress.Parse(Prefix)),
        PrefixLength = Length,
        NextHop = SockaddrInet.From(IPAddress.Parse(Gateway)),
        Metric = Metric,
        Protocol = 3,
        ValidLifetime = uint.MaxValue,
        PreferredLifetime = uint.MaxValue,
        Immortal = 1
    };
}
