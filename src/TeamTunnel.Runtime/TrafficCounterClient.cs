using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TeamTunnel.Runtime
{
    /// <summary>通过 Mihomo 本机回环 REST 接口只读取聚合上传/下载总量。</summary>
    internal sealed class TrafficCounterClient : IDisposable
    {
        /// <summary>
        /// Applied both to the declared Content-Length and while streaming. The same body carries
        /// other properties that Parse skips.
        /// </summary>
        private const int MaximumResponseBytes = 2 * 1024 * 1024;
        private readonly HttpClient client;
        private readonly Uri endpoint;
        private readonly int? ownerProcessId;

        /// <summary>
        /// With redirects off, the bearer header is sent only to the loopback endpoint built below.
        /// </summary>
        internal TrafficCounterClient(int port, string secret) : this(port, secret, new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
        })
        {
        }

        /// <summary>
        /// The chained constructor validates port and secret before the pid check here runs.
        /// </summary>
        internal TrafficCounterClient(int port, string secret, int ownerProcessId)
            : this(port, secret)
        {
            if (ownerProcessId <= 0) throw new ArgumentOutOfRangeException(nameof(ownerProcessId));
            this.ownerProcessId = ownerProcessId;
        }

        internal TrafficCounterClient(int port, string secret, HttpMessageHandler handler)
        {
            // The secret must be exactly 43 base64url characters, the unpadded encoding length of
            // 32 bytes; null, padded or other-alphabet strings are rejected.
            if (port is < 1024 or > 65535 ||
                secret is null || secret.Length != 43 || !secret.All(IsBase64UrlCharacter))
            {
                throw new ArgumentException("本地统计接口参数无效。");
            }
            endpoint = new Uri($"http://127.0.0.1:{port}/connections");
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                secret);
        }

        internal async Task<TrafficCounters> ReadAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ownerProcessId is { } expectedPid &&
                TrafficPortOwner.GetListenerPid(endpoint.Port) != expectedPid)
            {
                throw new IOException("尚未找到本程序自己的流量统计接口。");
            }
            using CancellationTokenSource timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                using HttpResponseMessage response = await client.GetAsync(
                    endpoint,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                // A missing Content-Length passes because a null comparison is false. Any failed
                // condition falls through to the throw after this block.
                if (response.IsSuccessStatusCode &&
                    !(response.Content.Headers.ContentLength > MaximumResponseBytes) &&
                    string.Equals(
                        response.Content.Headers.ContentType?.MediaType,
                        "application/json",
                        StringComparison.OrdinalIgnoreCase))
                {
                    await using Stream source = await response.Content.ReadAsStreamAsync(timeout.Token)
                        .ConfigureAwait(false);
                    using MemoryStream buffer = new();
                    byte[] chunk = new byte[8192];
                    int read;
                    while ((read = await source.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        if (buffer.Length + read > MaximumResponseBytes)
                            throw new InvalidDataException("本地流量统计响应超过上限。");
                        buffer.Write(chunk, 0, read);
                    }
                    return Parse(buffer.ToArray());
                }
                throw new InvalidDataException("本地流量统计暂不可用。");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the internal two-second deadline becomes TimeoutException; caller
                // cancellation propagates.
                throw new TimeoutException("本地流量统计读取超时。");
            }
            catch (HttpRequestException)
            {
                throw new HttpRequestException("本地流量统计暂不可用。");
            }
        }

        /// <summary>
        /// JsonDocument keeps duplicate property names, so EnumerateObject yields each copy and a
        /// repeated total is detected. Nesting deeper than 16 levels fails in JsonDocument.Parse.
        /// </summary>
        internal static TrafficCounters Parse(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length > MaximumResponseBytes)
                throw new InvalidDataException("本地流量统计响应超过上限。");
            using JsonDocument document = JsonDocument.Parse(
                bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 16 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("本地流量统计格式无效。");
            long? upload = null;
            long? download = null;
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Name is "uploadTotal" or "downloadTotal")
                {
                    // Strings, fractions, values beyond the long range and negatives are all
                    // rejected.
                    if (property.Value.ValueKind != JsonValueKind.Number ||
                        !property.Value.TryGetInt64(out long value) ||
                        value < 0)
                        throw new InvalidDataException("本地流量统计总量无效。");
                    if (property.Name == "uploadTotal")
                    {
                        if (upload.HasValue) throw new InvalidDataException("本地流量统计字段重复。");
                        upload = value;
                    }
                    else
                    {
                        if (download.HasValue) throw new InvalidDataException("本地流量统计字段重复。");
                        download = value;
                    }
                }
            }
            if (upload is null || download is null)
                throw new InvalidDataException("本地流量统计缺少总量。");
            return new TrafficCounters(upload.Value, download.Value);
        }

        /// <summary>
        /// Accepts only the ASCII base64url alphabet: digits, letters, '-' and '_'.
        /// </summary>
        private static bool IsBase64UrlCharacter(char c) =>
            c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '_';

        public void Dispose() => client.Dispose();
    }
}
