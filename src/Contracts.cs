/*
 * Records exchanged as JSON with the broker; JsonRequired makes System.Text.Json throw when a
 * version response lacks any latest or minimum field.
 */
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

public sealed record RoomStatus(string State, JoinInfo? Join);

public sealed record VersionRule([property: JsonRequired] string Latest, [property: JsonRequired] string Minimum);

public sealed record VersionResponse([property: JsonRequired] VersionRule Customer, [property: JsonRequired] VersionRule Agent);

public sealed record ErrorResponse(string Error);
