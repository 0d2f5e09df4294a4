/*
 * Random alphanumeric text and SHA-256 hashing of strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace PriveRex.Utilities;

public static class StringUtilities
{
    public static string GetRandomString(int minLength, int maxLength)
    {
        var random = new Random();
        // Upper bound is exclusive: (3, 5) gives length 3 or 4; equal bounds give exactly that
        // length.
        var length = random.Next(minLength, maxLength);

        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var result = new char[length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = chars[random.Next(chars.Length)];
        }

        return new string(result);
    }

    public static string Hash(this string input, string prefix = "")
    {
        // Null, empty or blank input comes back unchanged, without the prefix.
        if (string.IsNullOrWhiteSpace(input))
        {
            return input;
        }

        using (var sha256 = SHA256.Create())
        {
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Result is the prefix plus 64 lowercase hex characters.
            return prefix + BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
    }
}
