/*
 * Shared join vocabulary: the two entry kinds, the limits that check outside input before API
 * paths are built, the join outcomes and the room states.
 */
namespace BraviNia.Shared;

// クライアント入口が取得した値が会社識別子（部門コード）か、エージェント番号か。
public static class JoinVia
{
    public const string Code = "code"; // GET /api/Enter/{code}
    public const string AgentNo = "agentNo"; // GET /api/Agent/{agentNo}/{code}
}

// 接続先 ID は 6〜32 文字。エージェント番号は 1〜99。
// 外部から受けた値を信用して API パスを組み立てる前に、まずここで検査する。
public static class Limits
{
    /// <summary>
    /// BuildCodeLink accepts a code only if it has exactly this many characters and all of them are
    /// ASCII digits.
    /// </summary>
    public const int CodeLength = 6;
    public const int MinAgentNo = 1;
    public const int MaxAgentNo = 99;
    public const int MaxOpenRoomsPerAgent = 10;
    // レガシー API の NameAgent(30) / NameClient(64) に揃える
    public const int MaxAgentNameLength = 30;
    public const int MaxHostNameLength = 64;
    // rustdesk のサーバが許容する形（https://github.com/rustdesk/rustdesk-server/blob/master/src/rendezvous_server.rs の is_allowed_char）
    // 英数＋「_」「-」で、先頭は英数字しか不可。
    public const string RustDeskIdPattern = @"^[0-9A-Za-z][0-9A-Za-z_-]{5,31}\z";
}

/// <summary>参加要求の結果。</summary>
public enum JoinOutcome
{
    Joined,
    /// <summary>見つからない（入力誤り・失効・欠損の総称）。</summary>
    NotFound,
    /// <summary>試行回数超過。<c>Retry-After</c> まで待つ。部門ロックアウトもこれ。</summary>
    TooManyAttempts,
    /// <summary>形が不正（HTTP 400）。入る側が先に弾くので通常は起きない。</summary>
    Invalid
}

// 「状態語彙の所属は参加者本人」により、状態名の所属は相手（エージェント）本人の参加状態。
public static class RoomStates
{
    public const string Open = "open";           // 相手は未参加（ホストが ID 入りリンクを渡して参加を促してよい）
    public const string Joined = "joined";       // 相手がこの部屋に参加中（App は viewer を起動する / ホストは控える）
    public const string Closed = "closed";       // 部屋を出た（失効扱い。入口へ戻して再入力を促す）
}
