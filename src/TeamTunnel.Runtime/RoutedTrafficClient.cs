using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace TeamTunnel.Runtime
{
    /// <summary>通过本机回环 gRPC 统计接口，只读取分流器注册的直连与代理聚合计数器。</summary>
    internal sealed class RoutedTrafficClient : IDisposable
    {
        /// <summary>
        /// Decoding without a BOM and throwing on invalid bytes makes a corrupt stat name raise
        /// DecoderFallbackException, which ReadStat turns into InvalidResponse.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(
            false,
            throwOnInvalidBytes: true);
        /// <summary>
        /// The order is significant: indices 0 and 1 become the direct pair and 2 and 3 the proxy
        /// pair when Parse builds the result, so reordering swaps categories.
        /// </summary>
        private static readonly string[] CounterNames =
        {
            "outbound>>>direct>>>traffic>>>uplink",
            "outbound>>>direct>>>traffic>>>downlink",
            "outbound>>>proxy-exit>>>traffic>>>uplink",
            "outbound>>>proxy-exit>>>traffic>>>downlink",
        };
        /// <summary>
        /// Applied three times: to the declared Content-Length, to the bytes streamed so far, and
        /// to the input of Parse.
        /// </summary>
        private const int MaximumResponseBytes = 64 * 1024;
        private readonly HttpClient client;
        private readonly Uri endpoint;
        /// <summary>
        /// Null when the handler constructor is used directly, which skips the port-owner check in
        /// ReadAsync.
        /// </summary>
        private readonly int? ownerProcessId;

        /// <summary>
        /// The chained constructor validates the port first; this one adds the owner check and a
        /// handler with no proxy, redirects or cookies and a two-second connect limit.
        /// </summary>
        internal RoutedTrafficClient(int port, int ownerProcessId)
            : this(port, new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectTimeout = TimeSpan.FromSeconds(2),
            })
        {
            if (ownerProcessId <= 0) throw new ArgumentOutOfRangeException(nameof(ownerProcessId));
            this.ownerProcessId = ownerProcessId;
        }

        /// <summary>
        /// The HttpClient timeout is infinite because each ReadAsync call applies its own
        /// two-second deadline through a linked token.
        /// </summary>
        internal RoutedTrafficClient(int port, HttpMessageHandler handler)
        {
            if (port is < 1024 or > 65535) throw new ArgumentException("分类统计接口端口无效。");
            endpoint = new Uri(
                $"http://127.0.0.1:{port}/v2ray.core.app.stats.command.StatsService/QueryStats");
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        internal async Task<RoutedTrafficCounters> ReadAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When an owner pid was supplied, the request is sent only if TrafficPortOwner reports
            // that pid as the listener on the endpoint port.
            if (ownerProcessId is { } expectedPid &&
                TrafficPortOwner.GetListenerPid(endpoint.Port) != expectedPid)
            {
                throw new IOException("尚未找到本程序自己的分类统计接口。");
            }

            using CancellationTokenSource timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            // Either the caller's token or this two-second timer cancels the request; the catch
            // below tells the two apart by checking the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            using HttpRequestMessage request = new(HttpMethod.Post, endpoint)
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                Content = new ByteArrayContent(new byte[5]),
            };
            try
            {
                // The five zero bytes given as content are one gRPC frame, a compression flag of 0
                // and a big-endian length of 0, i.e. an empty request message. gRPC needs this
                // content type and the TE: trailers header.
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/grpc");
                request.Headers.TE.ParseAdd("trailers");
                using HttpResponseMessage response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                string? mediaType = response.Content.Headers.ContentType?.MediaType;
                // Rejects a non-200 status, a non-HTTP/2 reply, an oversized declared length, or a
                // media type matching neither gRPC form; && binds tighter than ||, so the two
                // media comparisons form one clause.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.Version != HttpVersion.Version20 ||
                    response.Content.Headers.ContentLength > MaximumResponseBytes ||
                    !string.Equals(mediaType, "application/grpc", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(mediaType, "application/grpc+proto", StringComparison.OrdinalIgnoreCase))
                {
                    throw InvalidResponse();
                }

                await using Stream source = await response.Content.ReadAsStreamAsync(timeout.Token)
                    .ConfigureAwait(false);
                using MemoryStream buffer = new();
                byte[] chunk = new byte[8 * 1024];
                int read;
                while ((read = await source.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    // Enforced while streaming, because Content-Length may be absent and then
                    // passes the earlier check.
                    if (buffer.Length + read > MaximumResponseBytes) throw InvalidResponse();
                    buffer.Write(chunk, 0, read);
                }

                // A trailers-only reply puts grpc-status in the headers, a normal one in the
                // trailers, which are read only after the body has been drained. Exactly one value
                // equal to "0" is accepted; a missing or repeated status is rejected.
                List<string> statuses = new();
                if (response.Headers.TryGetValues("grpc-status", out IEnumerable<string>? headerStatus))
                    statuses.AddRange(headerStatus);
                if (response.TrailingHeaders.TryGetValues("grpc-status", out IEnumerable<string>? trailerStatus))
                    statuses.AddRange(trailerStatus);
                if (statuses.Count != 1 || statuses[0] != "0") throw InvalidResponse();
                return Parse(buffer.ToArray());
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the internal deadline becomes TimeoutException; cancellation by the caller
                // propagates unchanged.
                throw new TimeoutException("本地分类流量统计读取超时。");
            }
            catch (HttpRequestException)
            {
                // Rethrown with a fixed message and no inner exception.
                throw new HttpRequestException("本地分类流量统计暂不可用。");
            }
        }

        /// <summary>
        /// The 5-byte gRPC prefix must carry a compression flag of 0 and a length equal to the rest
        /// of the span. For example, 17 bytes in total need a declared length of 12; extra or
        /// missing bytes are rejected.
        /// </summary>
        internal static RoutedTrafficCounters Parse(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length is < 5 or > MaximumResponseBytes || bytes[0] != 0 ||
                BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(1, 4)) != bytes.Length - 5)
            {
                throw InvalidResponse();
            }

            long[] values = new long[4];
            bool[] seen = new bool[4];
            // Field 1 of the response is a repeated stat message and must be length-delimited;
            // other fields are skipped by wire type.
            ProtoReader response = new(bytes[5..]);
            while (!response.End)
            {
                (uint field, int wire) = response.Tag();
                if (field != 1)
                {
                    response.Skip(wire);
                    continue;
                }
                if (wire != 2) throw InvalidResponse();
                (string name, long value) = ReadStat(response.Bytes());
                // Unknown names are ignored and a repeated known name is rejected. A known counter
                // that never appears stays at 0.
                int index = Array.IndexOf(CounterNames, name);
                if (index >= 0)
                {
                    if (seen[index]) throw InvalidResponse();
                    seen[index] = true;
                    values[index] = value;
                }
            }

            return new RoutedTrafficCounters(
                new TrafficCounters(values[0], values[1]),
                new TrafficCounters(values[2], values[3]));
        }

        /// <summary>
        /// Field 1 is the name and field 2 the varint value, and each may appear at most once. A
        /// missing name returns "", which matches no counter, and a missing value gives 0. Values
        /// above long.MaxValue are rejected.
        /// </summary>
        private static (string Name, long Value) ReadStat(ReadOnlySpan<byte> bytes)
        {
            ProtoReader stat = new(bytes);
            string name = "";
            long value = 0;
            bool hasName = false;
            bool hasValue = false;
            while (!stat.End)
            {
                (uint field, int wire) = stat.Tag();
                switch (field)
                {
                    case 1:
                        if (wire != 2 || hasName) throw InvalidResponse();
                        hasName = true;
                        try { name = StrictUtf8.GetString(stat.Bytes()); }
                        catch (DecoderFallbackException) { throw InvalidResponse(); }
                        break;
                    case 2:
                        if (wire != 0 || hasValue) throw InvalidResponse();
                        hasValue = true;
                        ulong parsed = stat.Varint();
                        if (parsed > long.MaxValue) throw InvalidResponse();
                        value = (long)parsed;
                        break;
                    default:
                        stat.Skip(wire);
                        break;
                }
            }
            return (name, value);
        }

        private static InvalidDataException InvalidResponse() =>
            new("本地分类流量统计响应无效。");
        public void Dispose() => client.Dispose();

        /// <summary>
        /// Each read advances remaining past what it consumed, so calls must follow the byte order
        /// of the message; every read checks length before indexing.
        /// </summary>
        private ref struct ProtoReader(ReadOnlySpan<byte> bytes)
        {
            private ReadOnlySpan<byte> remaining = bytes;
            internal bool End => remaining.IsEmpty;

            internal (uint Field, int Wire) Tag()
            {
                ulong key = Varint();
                ulong field = key >> 3;
                // The low three bits of the key are the wire type and the rest the field number,
                // which must lie in 1..2^29-1. For example, key 0x0A gives field 1, wire 2.
                if (field is 0 or > (1u << 29) - 1u) throw InvalidResponse();
                return ((uint)field, (int)(key & 7));
            }

            /// <summary>
            /// Little-endian groups of 7 bits, with the high bit meaning "more follows". For
            /// example, 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7) = 300. At the tenth byte (shift 63)
            /// only bit 0 fits, so larger values are rejected, and an eleventh byte reaches the
            /// throw after the loop.
            /// </summary>
            internal ulong Varint()
            {
                ulong result = 0;
                for (int shift = 0; shift < 64; shift += 7)
                {
                    if (remaining.IsEmpty) throw InvalidResponse();
                    byte value = remaining[0];
                    remaining = remaining[1..];
                    if (shift == 63 && value > 1) throw InvalidResponse();
                    result |= (ulong)(value & 0x7f) << shift;
                    if ((value & 0x80) == 0) return result;
                }
                throw InvalidResponse();
            }

            internal ReadOnlySpan<byte> Bytes()
            {
                ulong size = Varint();
                // The size is compared as ulong before the int casts, so the casts cannot
                // overflow.
                if (size > (ulong)remaining.Length) throw InvalidResponse();
                ReadOnlySpan<byte> value = remaining[..(int)size];
                remaining = remaining[(int)size..];
                return value;
            }

            internal void Skip(int wire)
            {
                if (wire == 0) { Varint(); return; }
                if (wire == 2) { Bytes(); return; }
                // Wire 1 is fixed 64-bit (8 bytes) and wire 5 fixed 32-bit (4 bytes); group wire
                // types 3 and 4 and any other value are rejected.
                int skip = wire switch { 1 => 8, 5 => 4, _ => throw InvalidResponse() };
                if (remaining.Length < skip) throw InvalidResponse();
                remaining = remaining[skip..];
            }
        }
    }
}
