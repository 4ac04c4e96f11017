/*
 * Declares an empty public class with no members or behaviour.
 */
namespace XArtistMonitor.Core;

public class Class1
{
}
