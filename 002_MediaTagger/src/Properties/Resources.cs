/*
 * The program's resources. VirtualScrollPanel imports this namespace but takes none of its members
 * yet, so the class holds nothing.
 */
namespace MediaTagger.Properties;

internal static class Resources
{
}
