/*
 * String constants naming activity kinds; each value is a lowercase word, and Automatic is stored
 * as auto.
 */
namespace BraviNia.Shared;

public static class ActivityKinds
{
    public const string Comment = "comment";
    public const string Customer = "customer";
    public const string Step = "step";
    public const string Back = "back";
    public const string Change = "change";
    public const string Opened = "opened";
    public const string Automatic = "auto";
}
