namespace LordaNia.Common.Crypto;

/// <summary>
/// Base64url (RFC 4648 §5) helpers used for the JWT header, payload, and signature.
/// No padding, '+' -> '-', '/' -> '_'.
/// </summary>
public static class Base64Url
{
    /// <summary>
    /// Encodes bytes to a URL-safe base64 string with no padding, '+' replaced by '-',
    /// '/' replaced by '_' per RFC 4648 section 5.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        // One input byte encodes to 4 chars ending in "==", trimmed to 2; two bytes give 3 chars;
        // three bytes give 4 with no padding.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Reverses Encode: '-' -> '+', '_' -> '/', pad back to a multiple of 4 with
    /// '=', then decode classic base64.
    /// </summary>
    public static byte[] Decode(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var standard = value.Replace('-', '+').Replace('_', '/');
        // A 6-char input leaves remainder 2 and gets "==" to reach 8; input already a multiple of
        // 4 passes unchanged.
        var paddingRequired = standard.Length % 4;
        if (paddingRequired == 2)
        {
            standard += "==";
        }
        else if (paddingRequired == 3)
        {
            standard += "=";
        }
        // paddingRequired == 1 is impossible in valid base64 (a single orphan char
        // means the input was corrupted); throw a clear FormatException rather than
        // silently dropping bits.
        else if (paddingRequired == 1)
        {
            throw new FormatException("Invalid base64url string: length is not a valid base64 form.");
        }

        return Convert.FromBase64String(standard);
    }
}
