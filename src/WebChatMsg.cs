#nullable enable

namespace BraviNia.Shared;

/// <summary>A web chat's current state.</summary>
public sealed class WebChatUpdateMsg : Msg
{
    /// <summary>
    /// Null when no chat is described.
    /// </summary>
    public WebChatInfo? Chat { get; set; }
}

/// <summary>One line of a web chat, or the reason it could not be sent.</summary>
public sealed class WebChatLineMsg : Msg
{
    /// <summary>
    /// Null together with a non-empty Error when the line could not be sent; ChatId still says
    /// which chat.
    /// </summary>
    public WebChatLineInfo? Line { get; set; }
    public int ChatId { get; set; }
    /// <summary>
    /// Empty when the line went through.
    /// </summary>
    public string Error { get; set; } = "";
}

/// <summary>Asks for the lines a web chat has had so far.</summary>
public sealed class WebChatHistoryRequestMsg : Msg
{
    public int ChatId { get; set; }
}

/// <summary>The lines a web chat has had so far.</summary>
public sealed class WebChatHistoryMsg : Msg
{
    public int ChatId { get; set; }
    /// <summary>
    /// In the order the chat had them.
    /// </summary>
    public List<WebChatLineInfo> Lines { get; set; } = new();
}

/// <summary>A line typed into a web chat.</summary>
public sealed class WebChatSayMsg : Msg
{
    public int ChatId { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Ends a web chat.</summary>
public sealed class WebChatEndMsg : Msg
{
    public int ChatId { get; set; }
}

/// <summary>Hands a web chat over to someone else.</summary>
public sealed class WebChatHandOverMsg : Msg
{
    public int ChatId { get; set; }
    /// <summary>
    /// One of the names from WebChatPeopleMsg.
    /// </summary>
    public string To { get; set; } = "";
}

/// <summary>Asks who a web chat could be handed over to.</summary>
public sealed class WebChatPeopleRequestMsg : Msg
{
    public int ChatId { get; set; }
}

/// <summary>Who a web chat could be handed over to.</summary>
public sealed class WebChatPeopleMsg : Msg
{
    public int ChatId { get; set; }
    /// <summary>
    /// The names a WebChatHandOverMsg may use in To.
    /// </summary>
    public List<string> Names { get; set; } = new();
}

public sealed class WebChatInfo
{
}

public sealed class WebChatLineInfo
{
}
