/*
 * Keeps one node ID and token pair per registry path under the current user's hive, stored as a
 * Base64 string of DPAPI-protected JSON. Save serializes, protects and writes the pair, and Load
 * reverses those steps and throws if either field is missing. TryRotateToken first reads the raw
 * stored string and decodes it through Load, then checks the node ID and saves the new token. It
 * re-reads the result and writes the old raw string back if saving throws or the read-back
 * differs. Protect and Unprotect must share the same Entropy bytes and CurrentUser scope, or
 * decryption fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EltaVo.Functions
{
    /// <summary>The enrolled Cloud node identity stored on this machine.</summary>
    public sealed record CloudNodeCredential(string NodeId, string Token);

    /// <summary>
    /// Stores the Cloud node credential locally, encrypted with Windows Data Protection API.
    /// DPAPI is bound with CurrentUser scope, so the stored ciphertext cannot be decrypted
    /// by another Windows account.
    /// </summary>
    public static class CloudCredentialStore
    {
        /// <summary>
        /// Relative key path: every method resolves it under Registry.CurrentUser, never under the
        /// machine hive.
        /// </summary>
        public const string DefaultRegistryPath = "SOFTWARE\\TELROVEL-GSM";
        /// <summary>
        /// IsValidNodeToken requires a token to begin with this prefix, matched case-sensitively.
        /// </summary>
        public const string NodeTokenPrefix = "telrovel_nt_";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing these bytes makes every
        /// value saved earlier undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TELROVEL-GSM.CloudNodeCredential.v1");
        private const string ValueName = "CloudNodeCredentialDpapi";
        /// <summary>
        /// Save writes this staging value before the main value. Save, RestoreRawValue and Clear
        /// delete it, and nothing in this file reads it.
        /// </summary>
        private const string StagingValueName = "CloudNodeCredentialDpapi.tmp";

        /// <summary>Whether the value is a well-formed node token. An empty value is not valid.</summary>
        public static bool IsValidNodeToken(string? token)
        {
            // Null, empty and all-whitespace input are rejected before trimming.
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // Surrounding whitespace is tolerated, but the prefix alone fails: at least one
            // character must follow it.
            var value = token.Trim();
            if (value.Length <= NodeTokenPrefix.Length)
            {
                return false;
            }

            if (!value.StartsWith(NodeTokenPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // After trimming, any inner whitespace fails, so the prefix followed by "ab cd" is
            // rejected.
            foreach (var c in value)
            {
                if (char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Overwrites whatever is stored without checking the node ID or the token format; only
        /// non-blank fields are required.
        /// </summary>
        public static void Save(CloudNodeCredential credential, string registryPath = DefaultRegistryPath)
        {
            if (string.IsNullOrWhiteSpace(credential.NodeId) || string.IsNullOrWhiteSpace(credential.Token))
            {
                throw new ArgumentException("Node ID and token are both required.", nameof(credential));
            }

            // Payload has no naming policy, so the JSON keeps the property names NodeId and Token,
            // which Load expects.
            var plainText = JsonSerializer.SerializeToUtf8Bytes(new Payload(credential.NodeId, credential.Token));
            try
            {
                // Base64 makes the ciphertext fit a REG_SZ string value.
                var encrypted = Convert.ToBase64String(ProtectedData.Protect(plainText, Entropy, DataProtectionScope.CurrentUser));
                using var key = Registry.CurrentUser.CreateSubKey(registryPath)!;
                // The staging value is written first, then the main value, and the staging copy is
                // removed once the main write succeeds.
                key.SetValue(StagingValueName, encrypted, RegistryValueKind.String);
                key.SetValue(ValueName, encrypted, RegistryValueKind.String);
                key.DeleteValue(StagingValueName, throwOnMissingValue: false);
            }
            finally
            {
                // The plaintext JSON bytes are zeroed even when Protect or a registry call throws.
                Array.Clear(plainText);
            }
        }

        /// <summary>
        /// Replaces the token for an already-paired node with read-back verification, restoring the
        /// previous stored value when saving or verification fails.
        /// </summary>
        /// <remarks>
        /// Requires the current NodeId so the replacement only applies to the node that is paired.
        /// </remarks>
        public static bool TryRotateToken(
            string expectedNodeId,
            string newToken,
            out string failureReason,
            string registryPath = DefaultRegistryPath,
            Func<string, CloudNodeCredential?>? verifyLoader = null)
        {
            // Assigned up front so every return path leaves it set; it stays empty only on
            // success.
            failureReason = string.Empty;
            // Null becomes empty and the value is trimmed. The stored ID is not trimmed before the
            // ordinal comparison below.
            var nodeId = (expectedNodeId ?? string.Empty).Trim();
            var replacement = (newToken ?? string.Empty).Trim();

            if (nodeId.Length == 0)
            {
                failureReason = "missing nodeId";
                return false;
            }

            // Unlike Save, rotation enforces the full token format.
            if (!IsValidNodeToken(replacement))
            {
                failureReason = "invalid replacement token format";
                return false;
            }

            CloudNodeCredential? current;
            string? previousEncoded;
            // The raw Base64 string is kept so a rollback can restore the exact prior ciphertext
            // without decrypting or re-encrypting it.
            using (var key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                previousEncoded = key?.GetValue(ValueName) as string;
            }

            if (string.IsNullOrWhiteSpace(previousEncoded))
            {
                failureReason = "node has no enrolled DPAPI credential";
                return false;
            }

            // Load can throw on bad Base64, a DPAPI failure, bad JSON or an incomplete payload.
            // Only the exception type name reaches failureReason.
            try
            {
                current = Load(registryPath);
            }
            catch (Exception error)
            {
                failureReason = $"existing DPAPI credential unreadable ({error.GetType().Name})";
                return false;
            }

            if (current == null || string.IsNullOrWhiteSpace(current.NodeId))
            {
                failureReason = "node has no enrolled DPAPI credential";
                return false;
            }

            // Case-sensitive: a stored "Node-1" does not match a requested "node-1".
            if (!string.Equals(current.NodeId, nodeId, StringComparison.Ordinal))
            {
                failureReason = "nodeId does not match the currently paired node";
                return false;
            }

            try
            {
                // The stored node ID is reused, so rotation changes only the token.
                Save(new CloudNodeCredential(current.NodeId, replacement), registryPath);
                // Callers can supply their own read-back function; by default the same path is
                // read again with Load.
                var verify = verifyLoader ?? (path => Load(path));
                var loaded = verify(registryPath);
                var expectedBytes = Encoding.UTF8.GetBytes(replacement);
                // A null read-back yields an empty array. FixedTimeEquals then returns false,
                // because a valid replacement is never empty.
                var loadedBytes = loaded != null ? Encoding.UTF8.GetBytes(loaded.Token) : Array.Empty<byte>();
                try
                {
                    // FixedTimeEquals returns false on a length mismatch. For equal lengths its
                    // running time does not depend on where the bytes differ.
                    var matches = loaded != null
                        && string.Equals(loaded.NodeId, current.NodeId, StringComparison.Ordinal)
                        && CryptographicOperations.FixedTimeEquals(expectedBytes, loadedBytes);
                    if (!matches)
                    {
                        RestoreRawValue(registryPath, previousEncoded);
                        failureReason = "DPAPI read-back verification failed";
                        return false;
                    }
                }
                finally
                {
                    // The temporary token byte copies are zeroed whether or not the comparison
                    // matched.
                    Array.Clear(expectedBytes, 0, expectedBytes.Length);
                    Array.Clear(loadedBytes, 0, loadedBytes.Length);
                }

                return true;
            }
            catch (Exception error)
            {
                // Reached when Save or the verify function throws; the prior ciphertext is written
                // back before reporting.
                RestoreRawValue(registryPath, previousEncoded);
                failureReason = $"DPAPI save failed ({error.GetType().Name})";
                return false;
            }
        }

        /// <summary>
        /// Writes the previous ciphertext back and drops any staging value. Exceptions are
        /// swallowed, so the caller's failure message is kept even if the restore itself did not
        /// happen.
        /// </summary>
        private static void RestoreRawValue(string registryPath, string previousEncoded)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(registryPath)!;
                key.SetValue(ValueName, previousEncoded, RegistryValueKind.String);
                key.DeleteValue(StagingValueName, throwOnMissingValue: false);
            }
            catch
            {
                // Rollback IO errors are ignored.
            }
        }

        /// <summary>
        /// Returns null when the key or value is absent, blank or not a string. Decoding errors are
        /// thrown, never turned into null.
        /// </summary>
        public static CloudNodeCredential? Load(string registryPath = DefaultRegistryPath)
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryPath);
            if (key?.GetValue(ValueName) is not string encrypted || string.IsNullOrWhiteSpace(encrypted))
            {
                return null;
            }

            var plainText = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // A stored JSON literal null deserializes to a null payload and is reported as
                // incomplete below.
                var payload = JsonSerializer.Deserialize<Payload>(plainText);
                if (payload == null || string.IsNullOrWhiteSpace(payload.NodeId) || string.IsNullOrWhiteSpace(payload.Token))
                {
                    throw new CryptographicException("Stored node credential is incomplete.");
                }
                return new CloudNodeCredential(payload.NodeId, payload.Token);
            }
            finally
            {
                // Zeroes the decrypted bytes after the strings have been built from them.
                Array.Clear(plainText);
            }
        }

        /// <summary>
        /// Removes only the two values and keeps the key. A missing key is a no-op.
        /// </summary>
        public static void Clear(string registryPath = DefaultRegistryPath)
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            key?.DeleteValue(StagingValueName, throwOnMissingValue: false);
        }

        /// <summary>
        /// Private shape of the encrypted JSON, separate from the public record.
        /// </summary>
        private sealed record Payload(string NodeId, string Token);
    }
}
