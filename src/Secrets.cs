/*
 * Creates and checks lowercase hex secrets: session secrets from 32 random bytes and join tickets
 * from 16, both drawn from the cryptographic random generator.
 */
using System.Security.Cryptography;

namespace BraviNia.Shared;

public static class SessionSecrets
{
    public const int ByteLength = 32;
    public const int HexLength = 64;
    /// <summary>
    /// The \z anchor stops at the very end of the string, so unlike $ it rejects a value with a
    /// trailing newline.
    /// </summary>
    public const string Pattern = "^[0-9a-f]{64}\\z";
    public const string EngineEnvVar = "RS_SUPPORT_SESSION_SECRET";

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; null, any other length or uppercase letters
    /// fail.
    /// </summary>
    public static bool IsValid(string? value) => value is not null && value.Length == HexLength
        && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static string Generate()
    {
        Span<byte> bytes = stackalloc byte[ByteLength];
        RandomNumberGenerator.Fill(bytes);
        // The finally clears the stack buffer once the hex string exists, so the raw bytes do not
        // stay in memory.
        try { return Convert.ToHexStringLower(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}

public static class JoinTickets
{
    public const int ByteLength = 16;
    /// <summary>
    /// Two hex characters per byte, so 16 bytes give 32 characters.
    /// </summary>
    public const int HexLength = ByteLength * 2;
    public const string Pattern = "^[0-9a-f]{32}\\z";

    public static bool IsValid(string? value) => value is not null && value.Length == HexLength
        && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static string Generate()
    {
        Span<byte> bytes = stackalloc byte[ByteLength];
        RandomNumberGenerator.Fill(bytes);
        try { return Convert.ToHexStringLower(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
