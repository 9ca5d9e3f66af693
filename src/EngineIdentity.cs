/*
 * Fixed names for the renamed engine's process, config folder, option files and log files, plus
 * the SHA-256 of the receiver executable. Keeping them in one place lets callers agree on the same
 * names.
 */
namespace BraviNia.Shared;

/// <summary>社内版 rustdesk が現在認める、差し替え不可のエンジン識別情報。</summary>
/// <remarks>
/// 確認したい子プロセスのハッシュが違ったときは、デーモン／viewer の差し替え・本家への回帰を疑う。
/// </remarks>
internal static class EngineIdentity
{
    // EXE 名群。社内版 rustdesk.exe をリネームして配置している。
    internal const string ProcessName = "calneren";
    internal const string ExeNamePrefix = "calneren";

    // inner config フォルダ名（%AppData%\Roaming\{this}）・設定ファイル名（rustdesk の Config2 は「{name}.toml」）。
    // どちらもソースに埋まる社内版固有の名前。ビルドで変えたら両方更新する。
    internal const string ConfigFolderName = "CalneRen";
    /// <summary>
    /// The file name is built from the folder name, so changing ConfigFolderName renames this file
    /// too.
    /// </summary>
    internal const string ConfigFileName = ConfigFolderName + ".toml";
    internal const string ConfigFilePrefix = "CalneRen";

    internal const string OptionsFileName = "CalneRen2.toml";
    internal const string LocalOptionsFileName = "CalneRen_local.toml";
    internal const string DefaultOptionsFileName = "CalneRen_default.toml";

    // ログファイル。社内版は RUSTDESK_LOG_NAME で calneren_r に変えている。
    internal const string LogFilePrefix = ExeNamePrefix + "_r";
    /// <summary>
    /// Both log names build on ExeNamePrefix plus "_r", so changing that prefix moves both of them.
    /// </summary>
    internal const string ServerLogFileName = LogFilePrefix + "CURRENT.log";
    // ログ転がし（Config::log_file）の現在ファイル表記。
    internal const string CurrentLogFileName = LogFilePrefix + "CURRENT.log";

    // ---- 許可リスト（本体・ランチャー共通） ----

    internal const string ReceiverSha256 = "AFB77CEC862188B9DF2095382169DB3284279340089612C0F4DB8FB49FCB238A";
}
