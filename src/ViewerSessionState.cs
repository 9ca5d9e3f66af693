/*
 * Viewer session states: requested, connected to the host, and ended.
 */
namespace BraviNia.Shared;

/// <summary>viewer の状態。Connected はホストの current.log から証明した既定 viewer のストリーム接続する時点。</summary>
public enum ViewerSessionState
{
    Requested,
    Connected,
    Ended
}
