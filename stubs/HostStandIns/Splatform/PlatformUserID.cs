// Stands in for Splatform (the platform layer): the user id a map pin names as its author.
namespace Splatform;

public struct PlatformUserID
{
}
