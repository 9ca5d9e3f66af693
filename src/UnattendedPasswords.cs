namespace BraviNia.Shared;

/// <summary>The one answer to "is this unattended-access password acceptable", shared by the server and
/// every client, so they cannot drift apart. The rule is just the length.</summary>
public static class UnattendedPasswords
{
    /// <summary>The shortest password accepted.</summary>
    public const int MinLength = 8;

    /// <summary>A sentence saying why a password is not acceptable, or empty when it is.</summary>
    public static string Problem(string password) =>
        string.IsNullOrEmpty(password) || password.Length < MinLength
            ? $"The password must be at least {MinLength} characters."
        : password.Length > 200 ? "That password is too long."
        : "";
}
