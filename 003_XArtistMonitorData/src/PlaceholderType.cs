/*
 * Declares an empty public class that has no members or behavior.
 */
namespace XArtistMonitor.Data;

public class PlaceholderType
{
}
