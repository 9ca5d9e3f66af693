/*
 * Message classes deriving from Msg, each a plain holder of settable properties with no behaviour
 * of its own. Names suggest request and reply pairs, such as PhoneChallengeRequestMsg with
 * PhoneChallengeMsg, but nothing in these classes links one to the other. Strings start empty and
 * lists start as new empty lists, so a newly built message holds no null text or collection;
 * AssetHistoryMsg.Asset is the one nullable member.
 */
namespace BraviNia.Shared;

/// <summary>
/// Has no properties, so the type alone is the whole content of this message.
/// </summary>
public sealed class PhoneChallengeRequestMsg : Msg
{
}

public sealed class PhoneChallengeMsg : Msg
{
    public string Challenge { get; set; } = "";

    public string RpId { get; set; } = "";

    public List<string> Allow { get; set; } = new();

    public string Error { get; set; } = "";
}

public sealed class PhoneAcceptCallMsg : Msg
{
    public string CallId { get; set; } = "";

    public string Answer { get; set; } = "";
}

public sealed class PhoneViewerRequestMsg : Msg
{
    public string SessionId { get; set; } = "";
}

public sealed class PhoneViewerMsg : Msg
{
    public string SessionId { get; set; } = "";

    public string Token { get; set; } = "";
}

/// <summary>
/// Text to be typed on the remote machine.
/// </summary>
public sealed class TypeTextMsg : Msg
{
    public string Text { get; set; } = "";
}

public sealed class SignedOutMsg : Msg
{
    public string Reason { get; set; } = "";
}

public sealed class ClientAssetsRequestMsg : Msg
{
    public int ClientId { get; set; }
}

public sealed class ClientAssetsMsg : Msg
{
    public int ClientId { get; set; }

    public List<AssetInfo> Assets { get; set; } = new();
}

public sealed class AssetHistoryRequestMsg : Msg
{
    public int AssetId { get; set; }

    public string DeviceId { get; set; } = "";
}

public sealed class AssetHistoryMsg : Msg
{
    public AssetInfo? Asset { get; set; }

    public string ClientName { get; set; } = "";

    public string DeviceName { get; set; } = "";

    public string DeviceId { get; set; } = "";

    public List<AssetHistoryEntryInfo> Entries { get; set; } = new();

    public string Error { get; set; } = "";
}

public sealed class KnowledgeCountRequestMsg : Msg
{
    public string DeviceId { get; set; } = "";
}

public sealed class KnowledgeCountMsg : Msg
{
    public int ClientId { get; set; }

    public int ClientNumber { get; set; }

    public int Count { get; set; }

    public string DeviceId { get; set; } = "";

    public string ClientName { get; set; } = "";
}

/// <summary>
/// Has no members, so each entry in AssetHistoryMsg.Entries carries nothing but its type.
/// </summary>
public sealed class AssetHistoryEntryInfo
{
}
