/*
 * One song of the library: title, artist, media type, file and disc ID.
 */
namespace TordaLio;

public class Song
{
    public string Title { get; }
    public string Artist { get; }
    public string Type { get; }
    public string FilePath { get; }
    public string DiscId { get; }

    public Song(string title, string artist, string type, string filePath = "", string discId = "")
    {
        Title = title;
        Artist = artist;
        Type = type;
        FilePath = filePath;
        DiscId = discId;
    }

    /// <summary>
    /// Display text with an em dash, e.g. "Hello — Adele".
    /// </summary>
    public override string ToString()
    {
        return $"{Title} — {Artist}";
    }
}
