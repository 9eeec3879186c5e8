/*
 * Tests the crypto helpers against a freshly generated RSA key pair in each test. A JWT signed
 * with the private key is checked with the public key recovered from its base64 SPKI form. OAEP
 * encryption is checked at its size limit. Key import and parsing are checked for round trips, and
 * malformed input must be rejected with CryptographyException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LordaNia.Common.Crypto;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class CryptoTests
{
    [Fact]
    public void Rs256_jwt_has_three_base64url_segments_and_verifies_with_the_public_key_only()
    {
        using var pair = new RsaKeyPairFactory().Generate();
        var jwt = new JwtBuilder(new RsaSigner()).BuildRs256("""{"reg_token":"t+/="}"""u8, pair.Rsa);

        var parts = jwt.Split('.');
        Assert.Equal(3, parts.Length);
        Assert.Equal("RS256", JsonDocument.Parse(Base64Url.Decode(parts[0])).RootElement.GetProperty("alg").GetString());
        Assert.Equal("""{"reg_token":"t+/="}""", Encoding.UTF8.GetString(Base64Url.Decode(parts[1])));

        using var publicKey = new ServerPublicKeyParser().Parse(pair.PublicKeySpkiBase64());
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        // The signature covers the ASCII text header.payload. The second check swaps the payload
        // for the header and must fail, which binds the signature to its exact input.
        Assert.True(publicKey.VerifyData(signingInput, Base64Url.Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.False(publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[0]), Base64Url.Decode(parts[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Oaep_encrypts_up_to_the_key_limit_and_refuses_a_larger_payload()
    {
        using var pair = new RsaKeyPairFactory().Generate();
        var encryptor = new RsaOaepEncryptor();

        // With OAEP over SHA-256 the plaintext limit is the modulus length minus 66 bytes. So 190
        // bytes fits a 256-byte (2048-bit) key, and 191 bytes is one too many.
        var cipher = encryptor.EncryptOaepSha256(new byte[190], pair.Rsa);
        Assert.Equal(new byte[190], pair.Rsa.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256));
        var refused = Assert.Throws<CryptographyException>(() => encryptor.EncryptOaepSha256(new byte[191], pair.Rsa));
        Assert.Contains("191 bytes", refused.Message);
    }

    [Fact]
    public void Key_material_round_trips_and_malformed_input_is_a_typed_error()
    {
        using var pair = new RsaKeyPairFactory().Generate();
        using var restored = new RsaKeyPairFactory().FromPkcs8PrivateKey(pair.ExportPkcs8PrivateKey());
        Assert.Equal(pair.PublicKeySpkiBase64(), restored.PublicKeySpkiBase64());

        var parser = new ServerPublicKeyParser();
        Assert.Throws<CryptographyException>(() => parser.Parse(" "));
        Assert.Throws<CryptographyException>(() => parser.Parse("%%%"));
        Assert.Throws<CryptographyException>(() => parser.Parse(Convert.ToBase64String(new byte[16])));
        Assert.Throws<CryptographyException>(() => new RsaKeyPairFactory().FromPkcs8PrivateKey(new byte[8]));
        // Five characters leave a remainder of 1 when grouped by 4, and no base64 or base64url
        // text can have that length.
        Assert.Throws<FormatException>(() => Base64Url.Decode("abcde"));
    }
}
