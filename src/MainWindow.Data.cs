/*
 * Supports the karaoke host window by reading singer lists from CSV files, collecting song folder
 * roots, holding JSON data shapes for ads and imported songs, and restarting a timer for MP4
 * changes. It also holds the quick-effect, song-extension and theme-key tables and a launcher
 * that builds a muted browser process. ReadSingerCsv uses FindCsvColumn to find the header
 * columns and then looks up each row in caller-built song dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using NAudio.Wave;

namespace TordaLio;

public partial class MainWindow : Window, IComponentConnector
{
    private static readonly TimeSpan FillerLeadIn = TimeSpan.FromSeconds(7.0);
    /// <summary>
    /// Twenty labels in the same order as DefaultQuickEffectFiles, so position i in both arrays
    /// describes one effect.
    /// </summary>
    private static readonly string[] DefaultQuickEffectLabels =
    [
        "MOMENTS", "2 HOURS", "FAHHH", "WOW", "AND NOW",
        "OOF", "YET", "GWA GWA", "HA GOT EM", "HORN",
        "HAH HAH HAH", "OH SHIT", "READY", "DAAAMN", "GET OVER HERE",
        "HOLY COW", "I PRESENT", "HELL NAH", "WOLF WHISTLE", "WUT DA HELL"
    ];
    private static readonly string[] DefaultQuickEffectFiles =
    [
        "1 -Moments.mp3", "2 - 2 Hours.mp3", "3 - Fahhh.mp3", "4- Wow.mp3", "5- And Now.mp3",
        "6 - Oof.mp3", "7 - Yet.mp3", "8 - Gwa Gwa Gwa.mp3", "9 - Ha Got Em.mp3", "10 - Horn.mp3",
        "11 -Hah Hah Hah.mp3", "12 - Ohh Shit.mp3", "Are You Ready.mp3", "DAAAMN!!! Sound Effect DAMN.mp3", "Get over Here! (Sound Effect).mp3",
        "Holy Cow - Sound Effect.mp3", "I Present To You Voice Sound Effect.mp3", "OH HELL NAH - Sound Effect.mp3", "Wolf Whistle Sound Effect.mp3", "Wut da heeeeeeeeeeeeeeel Oooh maa gaaaad No waaayyaayyaaaaae - Sound Effects (HD).mp3"
    ];

    /// <summary>
    /// Extensions include the dot, as Path.GetExtension returns them, and match without regard to
    /// case, so ".MP3" counts.
    /// </summary>
    private static readonly HashSet<string> ImportableSongExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".cdg", ".zip", ".mp4", ".avi", ".mpg", ".mpeg", ".wmv", ".dat" };

    private static readonly string[] ThemeResourceKeys =
    {
        "BgBrush", "PanelBrush", "Panel2Brush", "BorderBrush", "TextBrush", "MutedBrush",
        "YellowBrush", "GreenBrush", "BlueBrush", "AccentBrush", "RedBrush", "SongListBrush",
        "SongListTextBrush", "SearchFieldBrush", "SearchPanelBrush", "ListBorderBrush", "ListHoverBrush", "ListSelectedBrush",
        "ListSelectedTextBrush", "ListHoverTextBrush", "ButtonTopBrush", "ButtonBottomBrush", "ButtonHoverBrush", "ButtonPressedBrush",
        "HistoryAlternateBrush", "HistoryGridBrush", "HistoryGridLineBrush", "HistorySingerPanelBrush", "HistorySingerListBrush", "HistorySingerListTextBrush",
        "HistorySingerSearchBrush", "HistorySingerTextBrush", "HistorySingerMutedTextBrush", "MilitaryStarBrush"
    };

    private sealed class AdvertisementSettings
    {
        /// <summary>
        /// A FlipSeconds of 0 is left out when writing, and a file without it reads back as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int FlipSeconds { get; set; }

        public List<AdvertisementSlotData> Slots { get; set; } = new();
    }

    private sealed class AdvertisementSlotData
    {
        public int Number { get; set; }
        public string? ImagePath { get; set; }
        public bool Enabled { get; set; }
        public int? DurationSeconds { get; set; }
    }

    private sealed record FolderScanResult(List<Song> Songs, int Duplicates, int Checked)
    {
        /// <summary>
        /// This sits outside the positional parameters, so it is set with an initializer or a
        /// with-expression and is 0 otherwise.
        /// </summary>
        public int Inaccessible { get; init; }
    }

    /// <summary>
    /// A mutable copy of Song for serialization; entries missing a field load with empty strings
    /// and Type "Imported File" rather than null.
    /// </summary>
    private sealed class ImportedSongData
    {
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Type { get; set; } = "Imported File";
        public string FilePath { get; set; } = string.Empty;
        public string DiscId { get; set; } = string.Empty;

        public static ImportedSongData FromSong(Song song) => new()
        {
            Title = song.Title,
            Artist = song.Artist,
            Type = song.Type,
            FilePath = song.FilePath,
            DiscId = song.DiscId
        };

        public Song ToSong() => new(Title, Artist, Type, FilePath, DiscId);
    }

    /// <summary>
    /// These are static, so one lock covers saves from every window instance.
    /// </summary>
    private static readonly object EligibilitySaveLock = new();
    private static readonly object ImportedCatalogSaveLock = new();

    /// <summary>
    /// BeginInvoke lets any thread call this and returns before the timer is touched. Stopping and
    /// then starting restarts the countdown, so a burst of calls gives one tick after the last
    /// call. Calls made before the timer exists are dropped.
    /// </summary>
    private void QueueMp4KaraokeImport()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_mp4KaraokeChangeTimer is null) return;
            _mp4KaraokeChangeTimer.Stop();
            _mp4KaraokeChangeTimer.Start();
        }));
    }

    /// <summary>
    /// A null-safe existence check; GetSingerPlaylist indexes directly and throws for an unknown
    /// name, so check here first.
    /// </summary>
    private bool TryGetSingerPlaylist(string? name) => name is not null && _singerPlaylists.ContainsKey(name);
    private List<SongAssignment> GetSingerPlaylist(string name) => _singerPlaylists[name];

    /// <summary>
    /// Blank paths and folders that don't exist are skipped without error. Stored paths are
    /// absolute, and state.roots must already be created.
    /// </summary>
    private static void AddSongRoot(string path, ref FolderScanState state)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            if (Directory.Exists(path))
                state.roots.Add(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Ignore missing or inaccessible song folders.
        }
    }

    /// <summary>
    /// Returns the index of the first header whose normalized form is in names, or -1. The names
    /// are compared exactly, so they must already be in normalized form.
    /// </summary>
    internal static int FindCsvColumn(string[] fields, string[] names)
    {
        for (var i = 0; i < fields.Length; i++)
            if (names.Contains(NormalizeFolderToken(fields[i])))
                return i;
        return -1;
    }

    /// <summary>
    /// A lazy iterator: the file is opened only when enumeration starts, and the parser is disposed
    /// when it ends or is abandoned. With no header row, or no singer or title column, it yields
    /// nothing; the artist column is optional.
    /// </summary>
    private static IEnumerable<(string Singer, Song Song)> ReadSingerCsv(
        string path,
        IReadOnlyDictionary<string, Song> songsByTitleArtist,
        IReadOnlyDictionary<string, Song> songsByTitle,
        CancellationToken cancellationToken)
    {
        using var parser = new TextFieldParser(path);
        parser.TextFieldType = FieldType.Delimited;
        // Comma, semicolon and tab all split fields, even when mixed within one file.
        parser.SetDelimiters(",", ";", "\t");
        parser.HasFieldsEnclosedInQuotes = true;

        var headers = parser.ReadFields();
        if (headers is null)
            yield break;

        var singerIndex = FindCsvColumn(headers, new[] { "singer", "singername", "group", "performer" });
        var titleIndex = FindCsvColumn(headers, new[] { "title", "song", "songtitle", "track", "tracktitle" });
        var artistIndex = FindCsvColumn(headers, new[] { "artist", "songartist", "performerartist" });
        if (singerIndex < 0 || titleIndex < 0)
            yield break;

        while (!parser.EndOfData)
        {
            // Checked once per row, so cancelling throws OperationCanceledException to whoever is
            // enumerating.
            cancellationToken.ThrowIfCancellationRequested();
            string[] fields;
            // A malformed line is skipped and does not end the import.
            try { fields = parser.ReadFields() ?? Array.Empty<string>(); }
            catch (MalformedLineException) { continue; }
            // Short rows are dropped; with singer at 0 and title at 2, a row needs at least 3
            // fields.
            if (fields.Length <= Math.Max(singerIndex, titleIndex)) continue;

            var singer = fields[singerIndex].Trim();
            var title = fields[titleIndex].Trim();
            var artist = artistIndex >= 0 && fields.Length > artistIndex ? fields[artistIndex].Trim() : string.Empty;
            // Singer names under two characters, such as "A", are ignored.
            if (singer.Length < 2 || title.Length == 0) continue;

            // Lookups run in order: title|artist, then title| (only if an artist was given, since
            // an empty artist already made that key), then the title-only map. A row that matches
            // nothing yields nothing.
            if (songsByTitleArtist.TryGetValue(NormalizeSongMatch(title) + "|" + NormalizeSongMatch(artist), out var exact) ||
                !string.IsNullOrWhiteSpace(artist) && songsByTitleArtist.TryGetValue(NormalizeSongMatch(title) + "|", out exact))
                yield return (singer, exact);
            else if (songsByTitle.TryGetValue(NormalizeSongMatch(title), out var match) && match is not null)
                yield return (singer, match);
        }
    }

    private struct FolderScanState
    {
        public HashSet<string> roots;
    }
}

public static class MutedYouTubeLauncher
{
    /// <summary>
    /// Builds the start info but never starts the process.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            IntegrationPaths.Root
        };

        // Edge is tried under all three roots before Chrome; the first file found wins, and if
        // none exists it throws.
        var browser = roots.Select(root => Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"))
            .Concat(roots.Select(root => Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe")))
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("The muted YouTube window needs Microsoft Edge or Google Chrome installed.");

        // A separate profile folder per executable ("msedge" or "chrome") keeps this window apart
        // from the user's own browser profile; CreateDirectory does nothing if the folder exists.
        var dataRoot = Path.Combine(IntegrationPaths.Root, "TordaLio", "MutedYouTube", Path.GetFileNameWithoutExtension(browser));
        Directory.CreateDirectory(dataRoot);

        // ArgumentList passes each item as its own argument, so a data path with spaces stays
        // intact.
        var info = new ProcessStartInfo(browser) { UseShellExecute = false };
        foreach (var arg in new[] { $"--user-data-dir={dataRoot}", "--mute-audio", "--no-first-run", "--no-default-browser-check", "--new-window", "https://www.youtube.com/" })
            info.ArgumentList.Add(arg);
        return info;
    }
}

