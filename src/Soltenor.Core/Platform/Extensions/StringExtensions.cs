/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Soltenor.Core.Platform.Extensions;

public static class StringExtensions
{
    public static string ToHashSHA256(this string input)
    {
        return BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLower();
    }
}
