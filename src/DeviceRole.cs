/*
 * Explicit numbers keep each role's value fixed if members are reordered.
 */
namespace BraviNia.Shared;

public enum DeviceRole
{

    Client = 0,

    Agent = 1,

    Helper = 2
}
