/*
 * Maps a server refusal to whether the saved machine key should be deleted, judging by the
 * refusal's code string alone.
 */
namespace RalroRa.QuataVia;

/// Decisions about a server refusal that concern the saved machine key, in a
/// pure form the tests check without a transport or a config file: which
/// refusals forget this machine's key.
internal static class MachineKeyRules
{
    /// The error code the server returns when this device's key is revoked.
    public const string MachineRevokedCode = "quatavia_machine_revoked";

    /// Whether a refusal means this machine's key wants to go. Only that
    /// code: every other refusal says nothing about the machine and its
    /// saved key still holds.
    public static bool DropsKey(ServerRefusal? refusal)
    {
        // A null refusal yields false through the null-conditional. The comparison is ordinal, so
        // any other code or casing keeps the key.
        return refusal?.Code == MachineRevokedCode;
    }
}
