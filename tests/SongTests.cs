/*
 * Tests song lookup: word search over the library, finding a history song's file again, companion
 * files and readiness checks, and SongAssignment's descriptions.
 */
namespace TordaLio.Tests;

public class SongTests
{
    private static readonly Song[] Library =
    [
        new("Hello", "Adele", "MP3+G", @"C:\Karaoke\Adele - Hello.mp3"),
        new("Rolling in the Deep", "Adele", "MP3+G", @"C:\Karaoke\Adele - Rolling in the Deep.mp3"),
        new("Hello", "Lionel Richie", "MP4", @"C:\Karaoke\SC1234 - Lionel Richie - Hello.mp4"),
    ];

    [Fact]
    public void SearchMatchesEveryWordInTheChosenScope()
    {
        var search = new FastSongSearch();

        // Every word must match in the chosen scope, ignoring case; the SC1234 results show All
        // also searches the file path, and an empty query returns the whole library.
        Assert.Equal(["Adele", "Lionel Richie"], search.Search(Library, "hello", "All").Select(song => song.Artist));
        Assert.Equal(["Rolling in the Deep"], search.Search(Library, "deep ADELE", "All").Select(song => song.Title));
        Assert.Empty(search.Search(Library, "adele", "Title"));
        Assert.Single(search.Search(Library, "SC1234", "All"));
        Assert.Empty(search.Search(Library, "SC1234", "Artist"));
        Assert.Equal(3, search.Search(Library, "", "All").Count);
    }

    [Fact]
    public async Task FinderLocatesAHistorySongInTheScannedFolders()
    {
        using var files = new TestFiles();
        var known = files.Write("Karaoke/Queen - Bohemian Rhapsody.mp3");
        var hello = files.Write("Karaoke/Pop/Adele - Hello.mp3");
        files.Write("Karaoke/Pop/Adele - Hello.cdg");
        files.Write("Karaoke/Video/Lionel Richie - Hello.mp4");

        // Expects Adele's Pop file rather than the MP4 with the same title, finds it by the old
        // file name when title and artist fit nothing, and null for an unknown song.
        var match = await KaraokeSongFileFinder.FindClosestAsync("Hello", "Adele", [known]);
        var byOldName = await KaraokeSongFileFinder.FindClosestAsync("Misspelt", "Name", [known], Path.Combine("old", "Adele - Hello.mp3"));
        var missing = await KaraokeSongFileFinder.FindClosestAsync("Unknown Song", "Nobody", [known]);

        Assert.Equal(hello, match?.FilePath);
        Assert.Equal(hello, byOldName?.FilePath);
        Assert.Null(missing);
    }

    [Fact]
    public void CompanionGraphicsAreFoundInAnyLetterCaseAndMissingFilesAreNotReady()
    {
        using var files = new TestFiles();
        var song = files.Write("Adele - Hello.mp3");
        var graphics = files.Write("Adele - Hello.CDG");

        // The .CDG on disk is found for ".cdg"; for a missing .mp4 the plain changed path comes
        // back.
        Assert.Equal(graphics, SongReconnectService.Instance.Companion(song, ".cdg"));
        Assert.Equal(Path.ChangeExtension(song, ".mp4"), SongReconnectService.Instance.Companion(song, ".mp4"));
        Assert.Equal(song, SongReconnectService.Instance.Resolve(song));
        // CheckSong passes for an existing file and throws IOException for a missing one, which
        // IsReady reports as false.
        LocalPlaybackFiles.CheckSong(song);
        Assert.False(LocalPlaybackFiles.IsReady(Path.Combine(files.Root, "gone.mp3")));
        Assert.Throws<IOException>(() => LocalPlaybackFiles.CheckSong(Path.Combine(files.Root, "gone.mp3")));
    }

    [Fact]
    public void SongAssignmentDescribesItsFiles()
    {
        using var files = new TestFiles();
        var mp3 = files.Write("a.mp3");
        files.Write("a.cdg");

        // The constructor runs the path through SongReconnectService.Resolve, which keeps paths
        // that exist, so FormatText sees the files written here.
        Assert.Equal("MP3 + CDG", new SongAssignment("A", "B", filePath: mp3).FormatText);
        Assert.Equal("CDG + MP3", new SongAssignment("A", "B", filePath: Path.ChangeExtension(mp3, ".cdg")).FormatText);
        Assert.Equal("—", new SongAssignment("A", "B").FormatText);
        // "—" is expected for this a.mp3, as EstimateMp3Duration returns it when no frame with a
        // positive bit rate is read.
        Assert.Equal("—", new SongAssignment("A", "B", filePath: mp3).DurationText);
        Assert.Equal("+10%", new SongAssignment("A", "B") { TempoPercent = 110 }.TempoText);
    }
}
