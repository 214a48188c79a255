/*
 * Encrypts and decrypts strings with Triple DES using a key and IV held in static fields, with the
 * ciphertext passed as Base64 of the encrypted UTF-8 bytes. SetKey and SetIv must both be called
 * before Encrypt or Decrypt, which otherwise throw InvalidOperationException.
 */
using System;
using System.Security.Cryptography;

internal static class TripleDesCipher
{
    static Func<byte[]> Key;
    static Func<byte[]> Iv;

    internal static void SetKey(byte[] key)
    {
        // The delegate captures the caller's array reference, so later changes to that array
        // affect every following call.
        Key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        Iv = () => iv;
    }

    internal static string Encrypt(string input)
    {
        EnsureSecurity();
        using (var tripleDES = TripleDES.Create())
        using(var encryptor = tripleDES.CreateEncryptor(Key(), Iv()))
        {
            var encrypted = System.Text.Encoding.UTF8.GetBytes(input);
            var final = encryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
            return Convert.ToBase64String(final);
        }
    }

    internal static string Decrypt(string input)
    {
        EnsureSecurity();
        using (var tripleDES = TripleDES.Create())
        using(var decryptor = tripleDES.CreateDecryptor(Key(), Iv()))
        {
            // FromBase64String throws on malformed input, and TransformFinalBlock throws if the
            // bytes fail the block-length or padding checks.
            var encrypted = Convert.FromBase64String(input);
            var final = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
            return System.Text.Encoding.UTF8.GetString(final);
        }
    }

    static void EnsureSecurity()
    {
        if (Key == null || Iv == null)
        {
            throw new InvalidOperationException(StringTable.GetString(26385));
        }
    }
}
