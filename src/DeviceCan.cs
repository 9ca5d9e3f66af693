/*
 * Lowercase string tokens for device abilities, joined by a hyphen where a token has two words.
 */
namespace BraviNia.Shared;

public static class DeviceCan
{
    public const string AskConsent = "ask-consent";

    public const string Watch = "watch";

    public const string AlwaysAsk = "always-ask";

    public const string Wake = "wake";

    public const string Branding = "branding";

    public const string Update = "update";
}
