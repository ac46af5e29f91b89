/*
 * Turns a user-entered hub URL and a pairing code into one HTTPS POST to the enrollment path.
 * Expected failures come back as a CloudEnrollmentResult and are not thrown. TryBuildEnrollUri
 * converts WebSocket or HTTP URLs to an HTTP(S) enrollment URI and rejects cleartext unless the
 * host is loopback. EnrollAsync validates the code, posts it with machine details, and accepts
 * only a JSON reply with success set to true, a nodeId and a nodeToken. The returned token is only
 * handed back to the caller; nothing here stores it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>Outcome of a pairing attempt against the Cloud Hub.</summary>
    /// <param name="Error">Human-readable failure reason (null on success).</param>
    /// <param name="StatusCode">HTTP status code (0 when the request never completed).</param>
    public sealed record CloudEnrollmentResult(
        bool Success,
        string? Error,
        int StatusCode,
        string? NodeId = null,
        string? NodeName = null,
        string? NodeToken = null,
        string? WorkspaceEmail = null);

    /// <summary>
    /// Exchanges a one-time portal pairing code for a long-lived node token via the Cloud Hub's
    /// REST enrollment endpoint.
    /// </summary>
    public static class CloudEnrollment
    {
        public const string PairingCodePrefix = "TELROVEL-PAIR-";
        /// <summary>
        /// Replaces whatever path the hub URL carried.
        /// </summary>
        public const string EnrollPath = "/api/v1/nodes/enroll";

        /// <summary>
        /// Returns false with a message for blank, unparsable, wrong-scheme or non-loopback
        /// cleartext URLs, and leaves uri null in that case.
        /// </summary>
        public static bool TryBuildEnrollUri(string? hubUrl, out Uri? uri, out string? error)
        {
            uri = null;
            error = null;
            var raw = (hubUrl ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                error = "Cloud Hub URL is empty.";
                return false;
            }

            if (!raw.Contains("://"))
            {
                raw = "wss://" + raw;
            }

            if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed))
            {
                error = "Cloud Hub URL is not a valid URL.";
                return false;
            }

            // WebSocket schemes map to their HTTP equivalents because enrollment goes over REST.
            // Lowercasing makes "WSS" accepted too.
            var scheme = parsed.Scheme.ToLowerInvariant() switch
            {
                "wss" or "https" => "https",
                "ws" or "http" => "http",
                _ => string.Empty
            };

            if (scheme.Length == 0)
            {
                error = "Cloud Hub URL must use wss:// or https://.";
                return false;
            }

            // Cleartext is permitted only for loopback development.
            if (scheme == "http" && !parsed.IsLoopback)
            {
                error = "Pairing requires a secure (wss/https) Cloud Hub URL.";
                return false;
            }

            var builder = new UriBuilder(scheme, parsed.Host, parsed.IsDefaultPort ? -1 : parsed.Port, EnrollPath);
            uri = builder.Uri;
            return true;
        }

        /// <summary>
        /// Caller cancellation propagates as an exception; timeouts and network failures come back
        /// as results with status 0.
        /// </summary>
        public static async Task<CloudEnrollmentResult> EnrollAsync(
            string? hubUrl,
            string? pairingCode,
            string? requestedNodeName,
            string? appVersion,
            HttpMessageHandler? handler = null,
            CancellationToken cancellationToken = default)
        {
            // Uppercasing lets lower-case input match. The code's format is not checked here; the
            // server decides.
            var code = (pairingCode ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
            {
                // Status 0 marks that no request was sent.
                return new CloudEnrollmentResult(false, "Enter a pairing code from the Cloud dashboard or your master node key.", 0);
            }

            if (!TryBuildEnrollUri(hubUrl, out var uri, out var uriError))
            {
                return new CloudEnrollmentResult(false, uriError, 0);
            }

            var body = new Dictionary<string, object?>
            {
                ["pairingCode"] = code,
                ["os"] = Environment.OSVersion.ToString(),
                ["machine"] = RuntimeInformation.OSArchitecture.ToString(),
                ["coreCount"] = Environment.ProcessorCount,
                ["appVersion"] = appVersion
            };

            // nodeName is sent only when given, trimmed.
            if (!string.IsNullOrWhiteSpace(requestedNodeName))
            {
                body["nodeName"] = requestedNodeName.Trim();
            }

            // A supplied handler is not disposed with the client, so the caller keeps ownership of
            // it.
            using var client = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
            // When this timeout expires, the request surfaces as a TaskCanceledException, which
            // the first catch below turns into a timeout result.
            client.Timeout = TimeSpan.FromSeconds(15);

            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(uri, content, cancellationToken).ConfigureAwait(false);
                // The body is read even for error statuses so a server-supplied error message can
                // be shown.
                var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var statusCode = (int)response.StatusCode;

                var root = default(JsonElement);
                var isObject = false;
                try
                {
                    using var document = JsonDocument.Parse(responseText);
                    // Clone keeps root valid after the document is disposed at the end of this
                    // block.
                    root = document.RootElement.Clone();
                    isObject = root.ValueKind == JsonValueKind.Object;
                }
                catch (JsonException)
                {
                }

                // All four conditions are needed. HTTP 200 with "success":"true" as a string still
                // fails, because its kind is String, not True.
                if (!response.IsSuccessStatusCode
                    || !isObject
                    || !root.TryGetProperty("success", out var success)
                    || success.ValueKind != JsonValueKind.True)
                {
                    string error;
                    // A non-JSON reply such as an HTML 404 page produces "unexpected response
                    // (HTTP 404)". A string "error" property is passed through instead.
                    if (!isObject || !root.TryGetProperty("error", out var errorElement) || errorElement.ValueKind != JsonValueKind.String)
                    {
                        error = $"Cloud returned an unexpected response (HTTP {statusCode}).";
                    }
                    else
                    {
                        error = errorElement.GetString() ?? "Pairing was rejected.";
                    }
                    return new CloudEnrollmentResult(false, error, statusCode);
                }

                var nodeId = TryGetString(root, "nodeId");
                var nodeToken = TryGetString(root, "nodeToken");
                // The server accepted the code, but a reply without both identifiers still fails,
                // keeping the real status code.
                if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(nodeToken))
                {
                    return new CloudEnrollmentResult(false, "Cloud accepted the code but did not return a node ID and token.", statusCode);
                }

                // nodeName and workspaceEmail are optional and end up null if absent or not
                // strings.
                return new CloudEnrollmentResult(
                    true,
                    null,
                    statusCode,
                    nodeId,
                    TryGetString(root, "nodeName"),
                    nodeToken,
                    TryGetString(root, "workspaceEmail"));
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new CloudEnrollmentResult(false, "Timed out contacting TELROVEL-Cloud. Check your connection and try again.", 0);
            }
            catch (HttpRequestException exception)
            {
                return new CloudEnrollmentResult(false, $"Could not reach TELROVEL-Cloud: {exception.Message}", 0);
            }
        }

        /// <summary>
        /// Returns null for a missing or non-string property, so "nodeId": 42 reads as null. It is
        /// only called once root is known to be an object.
        /// </summary>
        private static string? TryGetString(JsonElement root, string name)
        {
            if (root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }
            return null;
        }
    }
}
