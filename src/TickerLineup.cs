/*
 * Returns up to count singers after the anchor, matching names case-insensitively and wrapping to
 * the top only when the anchor is last and just sang. For [A,B,C] and count 3, anchor and
 * completed C give A,B,C. Anchor C not completed gives C. An unknown anchor gives A,B,C.
 */
namespace TordaLio;

internal static class TickerLineup
{
    internal static List<string> Upcoming(
        IReadOnlyList<string> rotation, string anchor, string completedSinger, int count)
    {
        if (rotation.Count == 0 || count <= 0) return new List<string>();
        var anchorIndex = -1;
        for (var index = 0; index < rotation.Count; index++)
        {
            if (string.Equals(rotation[index], anchor, StringComparison.OrdinalIgnoreCase))
            {
                anchorIndex = index;
                break;
            }
        }
        var firstIndex = anchorIndex == rotation.Count - 1 &&
                         string.Equals(rotation[anchorIndex], completedSinger, StringComparison.OrdinalIgnoreCase)
            ? 0 : Math.Min(anchorIndex + 1, rotation.Count - 1);
        return rotation.Skip(firstIndex).Take(count).ToList();
    }
}
