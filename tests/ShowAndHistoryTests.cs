/*
 * Tests show and singer history persistence: saving and backup fallback, renames and merges,
 * refusal to overwrite unreadable files, database copies, and the ticker's upcoming singers.
 */
namespace TordaLio.Tests;

public class ShowAndHistoryTests
{
    [Fact]
    public void ShowSessionSavesLoadsAndFallsBackToItsBackup()
    {
        using var files = new TestFiles();
        var path = Path.Combine(files.Root, "show", "show-session.json");
        var session = new ShowSession();
        session.Singers.Add("Ann");
        session.MarkPlayed("Song", "Band", Path.Combine(files.Root, "song.mp3"));
        // The fallback checks below expect Save to have left a readable path + ".last-good" copy.
        session.Save(path);

        var loaded = ShowSession.Load(path)!;
        // Singers match ignoring case, and WasPlayed matches trimmed title and artist in any case
        // even for another file; blank ones do not match.
        Assert.Contains("ANN", loaded.Singers);
        Assert.True(loaded.WasPlayed(" song ", "BAND", Path.Combine(files.Root, "other.mp3")));
        Assert.False(loaded.WasPlayed("", "", Path.Combine(files.Root, "other.mp3")));

        File.WriteAllText(path, "{ corrupt");
        Assert.Contains("Ann", ShowSession.Load(path)!.Singers);
        File.WriteAllText(path + ".last-good", "null");
        // With the main file corrupt the backup is used; a backup holding JSON null makes Load
        // return null.
        Assert.Null(ShowSession.Load(path));
    }

    [Fact]
    public void SingerHistoryIsRenamedMergedAndDeleted()
    {
        using var files = new TestFiles();
        var corrections = new SingerNameCorrections(Path.Combine(files.Root, "corrections.json"));
        var archive = new SingerSongArchive(Path.Combine(files.Root, "archive.json"));
        archive.Remember(new Dictionary<string, List<SongAssignment>>
        {
            ["Jon"] = [new SongAssignment("Hello", "Adele", 2, "hello.mp3")],
            ["John"] = [new SongAssignment("Hello", "Adele", 2, "hello.mp3"), new SongAssignment("Creep", "Radiohead")],
            ["Ann"] = [new SongAssignment("Jolene", "Dolly Parton")],
        });

        // As in the app, the songs merge first and the name correction follows.
        archive.MergeSingers("John", "Jon", corrections.Resolve);
        // Renames chain: Jon becomes Johnny and then John, and Resolve trims and ignores case, so
        // " jon " gives John.
        corrections.Rename("Jon", "Johnny");
        corrections.Rename("Johnny", "John");
        Assert.Equal("John", corrections.Resolve(" jon "));
        Assert.Throws<ArgumentException>(() => corrections.Rename("Ann", " "));
        var reloaded = new SingerSongArchive(Path.Combine(files.Root, "archive.json"));
        Assert.Equal(["Ann", "John"], reloaded.Names.Order());
        // Jon and John shared the same Hello, so after merging the three songs John keeps two
        // entries.
        Assert.Equal(2, reloaded.Entries.Count(entry => entry.Singer == "John"));

        // Deletion by lower-case name is saved, as the fresh archive below shows.
        reloaded.DeleteSinger("ann", corrections.Resolve);
        Assert.Equal(["John"], new SingerSongArchive(Path.Combine(files.Root, "archive.json")).Names);
    }

    [Fact]
    public void UnreadableHistoryFilesAreNeverOverwritten()
    {
        using var files = new TestFiles();
        var deletionsPath = files.Write("deletions.json", "[ broken");
        var archivePath = files.Write("archive.json", "{ broken");

        // Both writers must throw on unparsable files rather than replace them.
        Assert.Throws<IOException>(() => new SingerHistoryDeletions(deletionsPath).Add(["Ann"]));
        Assert.Throws<IOException>(() => new SingerSongArchive(archivePath).DeleteSinger("Ann", name => name));
        Assert.Equal("[ broken", File.ReadAllText(deletionsPath));

        // Add succeeds under the new subfolder, and a fresh instance finds " ANN " ignoring spaces
        // and case.
        var deletions = new SingerHistoryDeletions(Path.Combine(files.Root, "new", "deletions.json"));
        deletions.Add(["Ann"]);
        Assert.True(new SingerHistoryDeletions(Path.Combine(files.Root, "new", "deletions.json")).Contains(" ANN "));
    }

    [Fact]
    public void DatabaseSnapshotIsACopyAndNeverTheOriginal()
    {
        using var files = new TestFiles();
        var database = files.Write("collections.mdb", "access data");
        var copy = Path.Combine(files.Root, "copy.mdb");

        ReadOnlyDatabaseSnapshot.Copy(database, copy);

        Assert.Equal("access data", File.ReadAllText(copy));
        // Copying a file onto itself must fail with IOException.
        Assert.Throws<IOException>(() => ReadOnlyDatabaseSnapshot.Copy(database, database));
    }

    [Fact]
    public void TickerShowsTheSingersAfterTheAnchorAndWrapsOnlyAfterTheLastSang()
    {
        string[] rotation = ["Ann", "Bob", "Cat", "Dan"];

        // The anchor matches in any case and is left out; with Dan last sung the list wraps to
        // Ann.
        Assert.Equal(["Bob", "Cat"], TickerLineup.Upcoming(rotation, "ann", null!, 2));
        Assert.Equal(["Ann", "Bob"], TickerLineup.Upcoming(rotation, "Dan", "DAN", 2));
        // With Cat last sung the list stops at Dan without wrapping; an unknown anchor starts from
        // the top and an empty rotation gives nothing.
        Assert.Equal(["Dan"], TickerLineup.Upcoming(rotation, "Dan", "Cat", 2));
        Assert.Equal(["Ann", "Bob", "Cat"], TickerLineup.Upcoming(rotation, "Nobody", null!, 3));
        Assert.Empty(TickerLineup.Upcoming([], "Ann", null!, 3));
    }
}
