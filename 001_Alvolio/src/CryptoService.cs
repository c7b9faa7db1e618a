/*
 * Hashes passwords with PBKDF2-SHA256, using a fresh random 16-byte salt on each call. Verify
 * checks a password against a stored string in the same four-part "$" format.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alvolio;

// CryptoService — 비밀번호 암호화
//   알고리즘: PBKDF2-SHA256 × 100,000회
//   출력 문자열 형식: "pbkdf2_sha256$100000$<base64-salt>$<base64-hash>"
// ===============================
public static class CryptoService
{
    private const int Iterations = 100000;
    private const int HashBytes  = 32; // SHA256
    private const int SaltBytes  = 16;
    private const string Prefix   = "pbkdf2_sha256";

    // 평문 → PHC 문자열
    public static string Hash(string plain)
    {
        // Because the salt is random, hashing the same password twice gives two different strings.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Pbkdf2(plain, salt, Iterations);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    // 입력 평문과 저장된 PHC 문자열 비교
    public static bool Verify(string plain, string phc)
    {
        if (string.IsNullOrEmpty(phc)) return false;
        var parts = phc.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix) return false;
        // The iteration count is read from the stored string, so hashes made with other counts
        // still verify.
        if (!int.TryParse(parts[1], out int iter)) return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch { return false; }

        byte[] actual = Pbkdf2(plain, salt, iter);
        // FixedTimeEquals also returns false when the two lengths differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected); // timing 안전
    }

    private static byte[] Pbkdf2(string plain, byte[] salt, int iter)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(plain),
            salt,
            iter,
            HashAlgorithmName.SHA256,
            HashBytes);
}
