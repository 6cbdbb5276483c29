/*
 * One music file in the filler or Quick Play list, with the title and artist shown for it.
 */
namespace TordaLio;

public sealed record LocalMusicTrack(string FilePath, string Title, string Artist);
