/*
 * A timestamped viewer log record with its kind and text value.
 */
namespace BraviNia.Shared;

internal enum ViewerLogKind
{
    Start,
    PeerInfo,
    Exit
}

internal sealed record ViewerLogEvent(DateTimeOffset Time, ViewerLogKind Kind, string Value);
