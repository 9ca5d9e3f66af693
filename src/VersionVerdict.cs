namespace BraviNia.Shared;

/// <summary>
/// クライアント側の更新情報から判定する結果。<see cref="UpdateRequired"/> のときは起動を許可しない。
/// <see cref="UpdateAvailable"/> のときは起動を許可し、利用者にインストール案内を出して提供終了日までに上げてもらう。
/// </summary>
/// <remarks>
/// 判定の3要素（/status の SpecVersion・入口 API の assetName・MinimumClientVersion）の扱いは
/// <c>client/updating.md</c> と <c>docs/spec.md</c> を参照。
/// </remarks>
public enum VersionVerdict
{
    /// <summary>最新、または配布情報が取れず起動を妨げない場合。</summary>
    UpToDate,

    /// <summary>配布情報（入口 API / /status）が下限版を満たすが最新ではない。起動は許可しインストーラー案内を出す（提供終了日までにインストール推奨）。</summary>
    UpdateAvailable,

    /// <summary>下限版より古い。起動を許可しない。</summary>
    UpdateRequired
}
