/*
 * Searches the song library for the main window. Every word of the query must appear, ignoring
 * case, in the field the scope names: "Title", "Artist", or for any other scope the title, artist
 * and file name together. Results are ordered by title, then artist.
 */
namespace TordaLio;

public sealed class FastSongSearch
{
    public List<Song> Search(IEnumerable<Song> songs, string query, string scope)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string Field(Song song) => scope switch
        {
            "Title" => song.Title,
            "Artist" => song.Artist,
            _ => $"{song.Title} {song.Artist} {Path.GetFileNameWithoutExtension(song.FilePath)}"
        };
        return songs
            .Where(song => words.All(word => Field(song).Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(song => song.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(song => song.Artist, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
