/*
 * Finds phones on the local network with a multicast DNS service query. DiscoverAsync sends one
 * PTR question from BuildPtrQuery, then hands each reply to TryParseResponse until the timeout or
 * cancellation. The parser skips the questions and scans every answer, authority and additional
 * record for PTR, SRV and A data, using ReadDnsName and TrySkipDnsName to step over names. Any
 * socket error ends discovery quietly with what was found so far.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AndroidCam.Core.Discovery;

public sealed record DiscoveredWifiDevice(string Name, string IpAddress, int ControlPort);

public static class MdnsDeviceDiscovery
{
    public const string ServiceName = "_androidcam._tcp.local";
    private const int MdnsPort = 5353;
    private static readonly IPAddress MdnsMulticastAddress = IPAddress.Parse("224.0.0.251");

    public static async Task<IReadOnlyList<DiscoveredWifiDevice>> DiscoverAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var listenDuration = timeout ?? TimeSpan.FromMilliseconds(1500);
        // Keyed by address, so repeated replies from one phone collapse into one entry, the latest
        // winning.
        var found = new Dictionary<string, DiscoveredWifiDevice>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Port 0 picks an ephemeral port; mDNS responders answer queries sent from a port
            // other than 5353 directly back to that port.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            // ANDROIDCAM_MDNS_ADDRESS points the query at another address, such as a responder on
            // this machine; the group is joined only when the address is multicast.
            var address = IPAddress.Parse(Environment.GetEnvironmentVariable("ANDROIDCAM_MDNS_ADDRESS") ?? MdnsMulticastAddress.ToString());
            if (address.GetAddressBytes()[0] is >= 224 and <= 239)
            {
                udp.JoinMulticastGroup(address);
            }
            var query = BuildPtrQuery(ServiceName);
            var destination = new IPEndPoint(address, MdnsPort);
            await udp.SendAsync(query, destination, cancellationToken);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The loop ends at the listen duration (1.5 s by default) or when the caller cancels,
            // whichever comes first.
            timeoutCts.CancelAfter(listenDuration);
            while (!timeoutCts.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(timeoutCts.Token);
                    var device = TryParseResponse(result.Buffer, result.RemoteEndPoint.Address);
                    if (device is not null)
                    {
                        found[device.IpAddress] = device;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        catch
        {
        }

        return found.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static byte[] BuildPtrQuery(string serviceName)
    {
        using var stream = new MemoryStream(64);
        // The header is all zero apart from the question count at byte 4, set to 1.
        var header = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4, 2), 1);
        stream.Write(header);

        // Labels are written length-first: "_androidcam._tcp.local" becomes 11 "_androidcam", 4
        // "_tcp", 5 "local", then a zero byte; with header, QTYPE 12 (PTR) and QCLASS 1 (Internet)
        // the packet is 40 bytes.
        foreach (var label in serviceName.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes);
        }

        stream.WriteByte(0);
        var question = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(question.AsSpan(0, 2), 12);
        BinaryPrimitives.WriteUInt16BigEndian(question.AsSpan(2, 2), 1);
        stream.Write(question);
        return stream.ToArray();
    }

    public static DiscoveredWifiDevice? TryParseResponse(ReadOnlySpan<byte> packet, IPAddress senderAddress)
    {
        if (packet.Length < 12)
        {
            return null;
        }

        var flags = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2, 2));
        // The top flag bit marks a response; packets without it are queries and are ignored.
        if ((flags & 0x8000) == 0)
        {
            return null;
        }

        var qdCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(4, 2));
        var anCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(6, 2));
        var nsCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(8, 2));
        var arCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(10, 2));
        var offset = 12;

        for (var i = 0; i < qdCount; i++)
        {
            // Each question is a name plus 4 bytes of type and class, none of which is needed
            // here.
            if (!TrySkipDnsName(packet, ref offset) || offset + 4 > packet.Length)
            {
                return null;
            }

            offset += 4;
        }

        bool foundService = false;
        string? serviceLabel = null;
        // Used when no SRV record supplies a port.
        int portFromSrv = 27190;
        string? addressFromA = null;

        var totalRecords = anCount + nsCount + arCount;
        for (var i = 0; i < totalRecords; i++)
        {
            var name = ReadDnsName(packet, ref offset);
            // A record header is 10 bytes (type, class, TTL, data length); a bad name or short
            // packet stops the scan, keeping what was already gathered.
            if (name is null || offset + 10 > packet.Length)
            {
                break;
            }

            var type = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset, 2));
            var rdLength = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 8, 2));
            offset += 10;
            if (offset + rdLength > packet.Length)
            {
                break;
            }

            // Any record whose owner name mentions the service marks the packet as relevant, even
            // without a PTR.
            if (name.Contains("_androidcam._tcp", StringComparison.OrdinalIgnoreCase))
            {
                foundService = true;
            }

            // Record data is read through a separate cursor so the main offset always advances by
            // exactly rdLength.
            var recordDataOffset = offset;
            if (type == 12)
            {
                var ptrTarget = ReadDnsName(packet, ref recordDataOffset);
                if (ptrTarget is not null && ptrTarget.Contains("_androidcam._tcp", StringComparison.OrdinalIgnoreCase))
                {
                    foundService = true;
                    // The instance label is the first name segment, e.g.
                    // "Desk._androidcam._tcp.local" gives "Desk".
                    serviceLabel = ptrTarget.Split('.')[0];
                }
            }
            else if (type == 33 && rdLength >= 6)
            {
                // SRV data is priority, weight, then port, so the port sits 4 bytes in; a later
                // SRV replaces an earlier port.
                portFromSrv = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 4, 2));
                if (serviceLabel is null && !string.IsNullOrEmpty(name))
                {
                    serviceLabel = name.Split('.')[0];
                }
            }
            else if (type == 1 && rdLength == 4)
            {
                addressFromA = new IPAddress(packet.Slice(offset, 4)).ToString();
            }

            offset += rdLength;
        }

        if (!foundService)
        {
            return null;
        }

        // Without an A record the sender's address is used in IPv4 form; a missing label falls
        // back to "AndroidCam".
        var ip = addressFromA ?? senderAddress.MapToIPv4().ToString();
        return new DiscoveredWifiDevice(string.IsNullOrWhiteSpace(serviceLabel) ? "AndroidCam" : serviceLabel, ip, portFromSrv);
    }

    /// <summary>
    /// Advances offset past one name without decoding it; a compression pointer ends the name after
    /// its 2 bytes. The guard caps the walk at 128 labels, and false means the packet ended first.
    /// </summary>
    private static bool TrySkipDnsName(ReadOnlySpan<byte> packet, ref int offset)
    {
        var guard = 0;
        while (offset < packet.Length && guard++ < 128)
        {
            var length = packet[offset];
            if (length == 0)
            {
                offset += 1;
                return true;
            }

            if ((length & 0xC0) == 0xC0)
            {
                offset += 2;
                return offset <= packet.Length;
            }

            offset += 1 + length;
        }

        return false;
    }

    /// <summary>
    /// Offset moves past the name as it sits in place, stopping after the first pointer, while the
    /// cursor follows pointers; the 128-step guard ends any pointer loop with null.
    /// </summary>
    private static string? ReadDnsName(ReadOnlySpan<byte> packet, ref int offset)
    {
        var labels = new List<string>();
        var cursor = offset;
        var jumped = false;
        var guard = 0;
        while (cursor < packet.Length && guard++ < 128)
        {
            var length = packet[cursor];
            if (length == 0)
            {
                if (!jumped)
                {
                    offset = cursor + 1;
                }

                return string.Join('.', labels);
            }

            if ((length & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= packet.Length)
                {
                    return null;
                }

                // A pointer is the low 14 bits of two bytes, e.g. C0 0C points to offset 12, the
                // first name after the header.
                var pointer = ((length & 0x3F) << 8) | packet[cursor + 1];
                if (!jumped)
                {
                    offset = cursor + 2;
                    jumped = true;
                }

                cursor = pointer;
                continue;
            }

            cursor++;
            if (cursor + length > packet.Length)
            {
                return null;
            }

            labels.Add(Encoding.UTF8.GetString(packet.Slice(cursor, length)));
            cursor += length;
        }

        return null;
    }
}
