using System.Linq;

namespace PelroTro.Privileged.Installation;

public static class ProtectedPayloadIdentity
{
    /// <summary>
    /// A payload folder is named by the payload's SHA-256, so only 64 hexadecimal digits qualify;
    /// anything else (a shorter name, a path) is not a payload id.
    /// </summary>
    public static bool IsPayloadId(string value) =>
        value.Length == 64 && value.All(char.IsAsciiHexDigit);
}
