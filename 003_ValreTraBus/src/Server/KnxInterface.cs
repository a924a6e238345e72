/*
 * Describes a KNX interface whose serial, MAC and tunnel addresses are derived from its individual
 * address and index. It also tracks one tunneling channel's endpoints, send callback and outgoing
 * sequence counter.
 */
using System.Net;
using System.Net.Sockets;
using ValreTra.Bus.Cemi;
using ValreTra.Bus.Security;

namespace ValreTra.Bus.Server;

public sealed record KnxInterfaceInfo(
    string FriendlyName,
    ushort IndividualAddress,
    byte Index,
    int TunnelAddressCount = 6)
{
    /// <summary>
    /// Six bytes: three ASCII letters, then the address high byte, the address low byte and the
    /// index.
    /// </summary>
    public byte[] Serial() => [
        (byte)'K', (byte)'N', (byte)'X',
        (byte)(IndividualAddress >> 8),
        (byte)(IndividualAddress & 0xFF),
        Index];

    public byte[] Mac() =>
        [0x02, 0x00, (byte)'K', (byte)'N', Index, (byte)(IndividualAddress & 0xFF)];

    /// <summary>
    /// Scans host bytes downward within the interface's own high byte. Example: 0x11FF yields
    /// 0x11FE, and 0x1105 yields 0x11FF.
    /// </summary>
    public ushort FirstTunnelAddress()
    {
        var prefix = (ushort)(IndividualAddress & 0xFF00);
        for (var host = 0xFF; host >= 0x00; host--)
        {
            var value = (ushort)(prefix | host);
            if (value != IndividualAddress) return value;
        }
        return IndividualAddress;
    }
}

public sealed class TunnelingSession
{
    public TunnelingSession(
        byte channelId,
        IPEndPoint controlEndpoint,
        IPEndPoint dataEndpoint,
        Action<byte[]> sendFrame,
        bool isTcp = false)
    {
        ChannelId = channelId;
        ControlEndpoint = controlEndpoint;
        DataEndpoint = dataEndpoint;
        SendFrame = sendFrame;
        IsTcp = isTcp;
    }

    public byte ChannelId { get; }
    public IPEndPoint ControlEndpoint { get; }
    public IPEndPoint DataEndpoint { get; }
    public Action<byte[]> SendFrame { get; }
    public bool IsTcp { get; }

    private int _outgoingSequence;

    /// <summary>
    /// Increment returns the new value, so subtracting one makes the first call 0. Masking wraps
    /// 255 back to 0, and concurrent callers each get a distinct count.
    /// </summary>
    public byte NextOutgoingSequence() =>
        (byte)(Interlocked.Increment(ref _outgoingSequence) - 1 & 0xFF);
}
