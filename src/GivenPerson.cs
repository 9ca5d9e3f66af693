using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviNia.Shared;

/// <summary>
/// The computer's owner as typed into the installer: first name, surname and email, with an id that
/// stays the same as long as the name and email do.
/// </summary>
public sealed class GivenPerson
{
    /// <summary>The file the person is saved in.</summary>
    public const string FileName = "person.json";

    /// <summary>How long an email address may be.</summary>
    public const int EmailMax = 200;

    /// <summary>
    /// The owner string the device holds: "First Surname", cleaned the same way as every other
    /// owner name.
    /// </summary>
    public static string Join(string first, string surname) =>
        OwnerNames.Clean(first + " " + surname);

    /// <summary>
    /// Whether this has the shape of an email address — a local part, an "@", and a domain with a dot
    /// and at least two letters after it — and nothing more. It does not check deliverability.
    /// </summary>
    public static bool LooksLikeEmail(string? s) =>
        !string.IsNullOrWhiteSpace(s) &&
        s.Trim().Length <= EmailMax &&
        Regex.IsMatch(s.Trim(), @"^[^@\s<>,;""]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$");

    /// <summary>The trimmed address when it looks like an email, otherwise the empty string.</summary>
    public static string CleanEmail(string? typed)
    {
        // The same test Problem uses, so the two cannot disagree about one address.
        if (!LooksLikeEmail(typed)) return "";
        // The null-forgiving is safe to rely on because LooksLikeEmail returned true, which needs
        // a non-blank string.
        return typed!.Trim();
    }

    /// <summary>
    /// Why the installer would refuse these fields, or the empty string when they are fine.
    /// </summary>
    public static string Problem(string? first, string? surname, string? email)
    {
        // Checked in field order, so only the first missing field is reported.
        if (string.IsNullOrWhiteSpace(first)) return "Type your name.";
        if (string.IsNullOrWhiteSpace(surname)) return "Type your surname.";
        if (string.IsNullOrWhiteSpace(email)) return "Type your email address.";
        // Whitespace around the address is allowed, since LooksLikeEmail trims before testing.
        return LooksLikeEmail(email) ? "" : "That email address does not look right.";
    }

    /// <summary>
    /// A person from the typed fields. Keeps the id of <paramref name="before"/> when the name and
    /// email are unchanged (email compared without case), otherwise gets a new one.
    /// </summary>
    public static GivenPerson Make(string first, string surname, string email, GivenPerson? before)
    {
        var made = new GivenPerson
        {
            First = OwnerNames.Clean(first),
            Surname = OwnerNames.Clean(surname),
            Name = Join(first, surname),
            Email = CleanEmail(email),
        };
        // An old person without an id always gets a new one; names compare exactly after cleaning,
        // emails without case.
        made.Id = before is not null && before.Id.Length > 0 && before.Name == made.Name
                  && string.Equals(before.Email, made.Email, StringComparison.OrdinalIgnoreCase)
            ? before.Id
            : Guid.NewGuid().ToString("N");
        return made;
    }

    /// <summary>The person's id.</summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The owner's name: <see cref="Join"/> of <see cref="First"/> and <see cref="Surname"/>.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>The owner's email address.</summary>
    public string Email { get; set; } = "";

    /// <summary>The first name as typed, cleaned.</summary>
    public string First { get; set; } = "";
    /// <summary>See <see cref="First"/>.</summary>
    public string Surname { get; set; } = "";

    /// <summary>The person saved in <paramref name="folder"/>, if any. A file that will not read, or
    /// has no id or name, is no file.</summary>
    public static GivenPerson? Load(string folder)
    {
        try
        {
            var p = Path.Combine(folder, FileName);
            if (!File.Exists(p)) return null;
            // Read with default options, matching Save, so names are the property names as
            // written.
            var gp = JsonSerializer.Deserialize<GivenPerson>(File.ReadAllText(p));
            if (gp == null) return null;
            // Re-cleaned on load so a hand-edited file follows the same rules as typed input; a
            // bad email becomes empty but does not reject the file.
            gp.Name = OwnerNames.Clean(gp.Name);
            gp.Email = CleanEmail(gp.Email);
            return gp.Id.Length > 0 && gp.Name.Length > 0 ? gp : null;
        }
        catch { return null; }
    }

    /// <summary>The person saved next to this program, if any.</summary>
    public static GivenPerson? Installed() => Load(AppContext.BaseDirectory);

    /// <summary>
    /// Overwrites any earlier person in the folder.
    /// </summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(this));
    }
}
