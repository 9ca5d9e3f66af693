/*
 * Host states replayed from the engine's log, plus flags for which viewer default files changed;
 * the flags combine, so 3 means both.
 */
namespace BraviNia.Shared;

/// <summary>社内版 rustdesk の current.log（server-side.md）から replay した host 状態。</summary>
/// <remarks>本体 <c>SessionHost</c> と UI の表示語で値（出力テキスト）を一致させる。既定は <see cref="Unconfirmed"/>。</remarks>
internal enum HostActivity
{
    Unconfirmed,
    Sharing,
    MayHaveEnded,
    Resuming
}

/// <summary>viewer の既定設定（CalneRen.toml [share] default / peer）を反映する変更面。</summary>
[Flags]
internal enum ViewerDefaultsChanges
{
    None = 0,
    DefaultFile = 1,
    PeerFile = 2
}
