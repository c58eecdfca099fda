/*
 * Builds the encrypted login payload that Authenticate posts. A random 501-character passphrase is
 * RSA-encrypted with the server's public modulus. The URL-encoded login fields are AES-256-CBC
 * encrypted, in the OpenSSL salted format, with a key and IV derived from that same passphrase.
 * Both Base64 results go into a small JSON object with rsa and aes members, which is posted as one
 * form value.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using System.Web;
using Org.BouncyCastle.Security;

namespace Fakturator.Synology;

public static class SynologyLoginHelper
{
    /// <summary>
    /// 77 characters, all ASCII, so the passphrase has as many UTF-8 bytes as characters.
    /// </summary>
    static readonly char[] Charset =
        "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ~!@#$%^&*()_+-/".ToCharArray();

    public static string BuildEncryptedLoginPayload(
        string username,
        string password,
        string timezone,
        string ciphertoken,
        string publicKeyHex,       // hex modulus, no 0x
        int serverTime,            // server time reported by getinfo
        int clientTime             // usually now
    )
    {
        // rsa random key
        string passphrase = GenRandomKey(501);

        // RSA-encrypt the passphrase to server public key
        string rsaCipherB64 = RsaEncryptHex(publicKeyHex, passphrase);

        // Compute time diff
        int timeDiff     = serverTime - clientTime;
        // This always equals serverTime. For example, with serverTime 1000 and clientTime 990 the
        // difference is 10 and 1000 is sent, so the server's own clock value goes under the
        // ciphertoken key.
        int timeAdjusted = clientTime + timeDiff;

        // Build URL-encoded plaintext
        var plainFields = new Dictionary<string,string> {
            [ciphertoken] = timeAdjusted.ToString(),
            ["username"]  = username,
            ["passwd"]    = password,
            ["logintype"] = "local",
            ["OTPcode"]   = "",
            ["rememberme"]= "0",
            ["timezone"]  = timezone
        };
        // Keys and values are encoded one by one, e.g. a password "a b&c" becomes a+b%26c.
        string plaintext = BuildUrlEncoded(plainFields);

        // AES-256-CBC encrypt with OpenSSL “Salted__” format
        string aesCipherB64 = EncryptOpenSSLStyle(plaintext, passphrase);

        string json = JsonSerializer.Serialize(new Dictionary<string,string> {
            ["rsa"] = rsaCipherB64,
            ["aes"] = aesCipherB64
        });

        return Regex.Unescape(json);
    }

    // --- Helpers ---

    static string GenRandomKey(int length)
    {
        var rng = RandomNumberGenerator.Create();
        var sb = new StringBuilder(length);
        byte[] b = new byte[1];
        while (sb.Length < length) {
            rng.GetBytes(b);
            // A random byte from 0 to 255 is reduced modulo 77, e.g. byte 200 gives index 46,
            // which is 'K'.
            int idx = b[0] % Charset.Length;
            sb.Append(Charset[idx]);
        }
        return sb.ToString();
    }

    static string RsaEncryptHex(string hexModulus, string data)
    {
        // 1) parse hex modulus into BigInteger
        byte[] modBytes = HexToBytes(hexModulus);
        // public exponent is always 65537
        byte[] expBytes = [ 0x01, 0x00, 0x01 ];

        // The sign flag 1 reads the bytes as an unsigned big-endian magnitude, so a leading high
        // bit cannot make the modulus negative.
        var modulus  = new BigInteger(1, modBytes);
        var exponent = new BigInteger(1, expBytes);

        // 2) create the Bouncy Castle key params
        var pubKey = new RsaKeyParameters(
            isPrivate: false,
            modulus:    modulus,
            exponent:   exponent
        );

        // 3) PKCS#1 v1.5 encrypt
        var rsaEngine = new Pkcs1Encoding(new RsaEngine());
        rsaEngine.Init(true, pubKey);

        byte[] inputData = Encoding.UTF8.GetBytes(data);
        // PKCS#1 v1.5 padding accepts at most the modulus length minus 11 bytes. A 4096-bit
        // (512-byte) modulus therefore takes exactly the 501-byte passphrase, and a smaller key
        // makes ProcessBlock throw.
        byte[] outBlock  = rsaEngine.ProcessBlock(inputData, 0, inputData.Length);

        return Convert.ToBase64String(outBlock);
    }

    /// <summary>
    /// The output is bytes 0 to 7 "Salted__", bytes 8 to 15 the salt, then the ciphertext. For
    /// example, a 100-byte plaintext pads to 112 bytes, giving 128 bytes or 172 Base64 characters.
    /// </summary>
    static string EncryptOpenSSLStyle(string plaintext, string password)
    {
        // generate 8 byte salt
        var salt = new byte[8];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);

        // PBES1(MD5) KDF for AES-256-CBC (32-byte key, 16-byte IV)
        DeriveKeyAndIV(Encoding.UTF8.GetBytes(password), salt, 32, 16,
                       out var key, out var iv);

        using var aes = Aes.Create();
        aes.Key    = key;
        aes.IV     = iv;
        aes.Mode   = CipherMode.CBC;
        aes.Padding= PaddingMode.PKCS7;

        using var enc = aes.CreateEncryptor();

        var ptBytes = Encoding.UTF8.GetBytes(plaintext);
        var ctBytes = enc.TransformFinalBlock(ptBytes, 0, ptBytes.Length);

        // prepend “Salted__” + salt
        var combined = new byte[16 + ctBytes.Length];
        "Salted__"u8.ToArray().CopyTo(combined, 0);
        salt.CopyTo(combined, 8);
        ctBytes.CopyTo(combined, 16);

        return Convert.ToBase64String(combined);
    }

    static void DeriveKeyAndIV(
        byte[] password,
        byte[] salt,
        int keyLen,
        int ivLen,
        out byte[] key,
        out byte[] iv)
    {
        // Same scheme as OpenSSL's EVP_BytesToKey with MD5 and one iteration: each round hashes
        // the previous digest, the password and the salt. For 32 + 16 bytes three 16-byte digests
        // are needed; the first two form the key and the third the IV.
        var derived = new List<byte>();
        byte[] block = [];

        while (derived.Count < keyLen + ivLen)
        {
            var data = new byte[block.Length + password.Length + salt.Length];
            Buffer.BlockCopy(block, 0, data, 0, block.Length);
            Buffer.BlockCopy(password, 0, data, block.Length, password.Length);
            Buffer.BlockCopy(salt, 0, data, block.Length + password.Length, salt.Length);

            block = MD5.HashData(data);
            derived.AddRange(block);
        }

        key = derived.GetRange(0, keyLen).ToArray();
        iv  = derived.GetRange(keyLen, ivLen).ToArray();
    }

    static byte[] HexToBytes(string hex)
    {
        // Two hex digits make one byte, and an odd trailing digit is dropped, e.g. "0a1" gives the
        // single byte 0x0A. A non-hex pair throws FormatException.
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    static string BuildUrlEncoded(Dictionary<string,string> dict)
    {
        var sb = new StringBuilder();
        foreach (var kv in dict) {
            if (sb.Length > 0) sb.Append('&');
            sb.Append(HttpUtility.UrlEncode(kv.Key));
            sb.Append('=');
            sb.Append(HttpUtility.UrlEncode(kv.Value));
        }
        return sb.ToString();
    }
}
