/*
 * Turns a nullable WebSocket close code from the cloud into a stop message. Codes 4001 and 4003
 * each give text telling the operator to pair the node again, and return true.
 */
namespace EltaVo.Daemon;

/// <summary>
/// Maps WebSocket close codes from the cloud to a human-readable reason banner.
/// </summary>
public static class CloudCloseCodes
{
    public const int TokenRotated = 4001;
    public const int CredentialRevoked = 4003;

    public static bool TryGetStopReason(int? closeCode, out string message)
    {
        switch (closeCode)
        {
            case TokenRotated:
                message = "Cloud rotated this node's token and the old one is no longer valid. " +
                          "Pair the node again with a new code from the Cloud dashboard.";
                return true;
            case CredentialRevoked:
                message = "Cloud revoked this node's credential. " +
                          "Pair the node again with a new code from the Cloud dashboard.";
                return true;
            // Null and every other code land here, so callers get false and an empty message,
            // never null.
            default:
                message = string.Empty;
                return false;
        }
    }
}
