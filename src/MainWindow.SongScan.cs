/*
 * Finds karaoke songs on disk and adds them to the in-memory catalog, and separately collects
 * per-singer song lists from singer CSVs and singer playlist folders. ScanSongLocationsAsync runs
 * on the UI thread: it optionally refreshes the read-only database, builds a set of every path
 * already known, hands the folder walk to ScanSongFolders on a worker thread, then merges, saves
 * and reports the results. ScanSongFolders walks folders with an explicit stack and keeps MP3
 * files that have a same-named CDG beside them, ZIPs holding a CDG/MP3 pair, and MP4 files inside
 * the MP4 karaoke folder. GetAvailableSongScanRoots and GetKnownCloudScanRoots produce the drive
 * and cloud folder lists that callers pass in. ScanSingerFolders matches singer artifacts against
 * the catalog through normalized title and artist keys.
 */
using System;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using Microsoft.Win32;
using Color = System.Drawing.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WinForms = System.Windows.Forms;
using System.Threading.Tasks;

namespace TordaLio
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs one import or full sync and leaves both scan buttons restored whatever the outcome.
        /// Nothing reaches the library, the catalog file or the database merge until the folder
        /// walk has finished without cancellation. So a canceled or failed scan leaves the catalog
        /// exactly as it was.
        /// </summary>
        private async Task ScanSongLocationsAsync(
            IReadOnlyList<string> folders,
            bool fullSync = false,
            IReadOnlyList<string>? cloudFolders = null,
            IReadOnlyList<string>? knownCloudRoots = null)
        {
            // The token source is stored in the shared field so code outside this method can reach
            // it while the scan runs. The finally block disposes it and clears the field.
            var cancellation = new CancellationTokenSource();
            _songScanCancellation = cancellation;
            // The button that started the scan becomes its cancel control, and the other scan
            // buttons are disabled so a second scan cannot start alongside this one.
            var button = fullSync ? SyncSongsButton : ImportSongsButton;
            var companion = fullSync ? ImportSongsButton : SyncSongsButton;
            button.Content = "CANCEL";
            button.ToolTip = "Stop the current song scan";
            companion.IsEnabled = false;
            SyncJustKaraokeButton.IsEnabled = false;
            var priorStatus = ShowStatusText.Text;
            ShowStatusText.Text = "SCANNING SONG FILES...";

            try
            {
                JustKaraokeImport? databaseImport = null;
                string? databaseNote = null;
                // The database refresh happens only on a full sync and only when the database file
                // is present. A plain folder import skips it.
                if (fullSync && File.Exists(JustKaraokeRepository.DefaultDatabasePath))
                {
                    ShowStatusText.Text = "SYNCING SONG DATABASE...";
                    try
                    {
                        // The import runs on a worker thread to keep the window responsive. If it
                        // throws, the message is kept as a note for the final report and the file
                        // scan still goes ahead.
                        databaseImport = await Task.Run(() =>
                            JustKaraokeRepository.ImportReadOnly(JustKaraokeRepository.DefaultDatabasePath));
                    }
                    catch (Exception ex)
                    {
                        databaseNote = "The JustKaraoke database could not be refreshed: " + ex.Message;
                    }
                }

                // The set holds every full path already in the library, in the locally imported
                // list and in the refreshed database, compared without regard to case.
                // ScanSongFolders uses it to count duplicates and adds new paths to it as it goes.
                // Paths that come back empty are left out.
                var knownPaths = _songLibrary
                    .Concat(_locallyImportedSongs.Select(data => data.ToSong()))
                    .Select(song => SafeFullPath(song.FilePath))
                    .Where(path => path.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (databaseImport is not null)
                {
                    foreach (var song in databaseImport.Songs)
                    {
                        var path = SafeFullPath(song.FilePath);
                        if (path.Length > 0) knownPaths.Add(path);
                    }
                }

                // Progress is created on the UI thread, so each report from the worker thread is
                // posted back there and can update the status text.
                var scanProgress = new Progress<int>(count =>
                    ShowStatusText.Text = $"SCANNING... {count:N0} FILES");
                var scanResult = await Task.Run(() => ScanSongFolders(
                    folders,
                    knownPaths,
                    scanProgress,
                    cancellation.Token,
                    fullSync ? knownCloudRoots : null,
                    fullSync ? cloudFolders : null));
                // This check runs again after the walk so that a cancel that arrives late still
                // discards everything. The database merge, library update and save all come after
                // it.
                cancellation.Token.ThrowIfCancellationRequested();
                if (databaseImport is not null)
                {
                    MergeCatalogSongs(databaseImport.Songs);
                }

                // Each new song is converted for the persisted list and also added to the live
                // library, so both lists grow by the same songs.
                var importedData = scanResult.Songs.Select(ImportedSongData.FromSong).ToList();
                _locallyImportedSongs.AddRange(importedData);
                _songLibrary.AddRange(scanResult.Songs);
                // These history lookup fields were filled from the library before this scan. They
                // are reset now that the library has grown.
                _historySongLookupTask = null;
                _historyPathLookup = null;
                _historySearchPaths = null;

                // The list is copied on the UI thread before it goes to the background save. That
                // way the worker reads a snapshot rather than a list the UI may still change.
                var savedCatalog = _locallyImportedSongs.ToList();
                await Task.Run(() => SaveLocallyImportedSongs(savedCatalog));

                _showAllSongs = true;
                SongSearchBox.Clear();
                _showAllSongs = true;
                RefreshSongSearchResults();
                ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
                ShowStatusText.ToolTip = "Includes JustKaraoke songs and files imported from selected folders and synchronized drives.";

                // Example report: a scan that adds 12 songs, meets 340 known files and checks 352
                // supported files shows "Added: 12", "Already in the catalog: 340" and "Supported
                // files checked: 352".
                var message =
                    $"{(fullSync ? "Full song sync" : "Folder import")} complete.\n\n" +
                    $"Added: {scanResult.Songs.Count:N0}\n" +
                    $"Already in the catalog: {scanResult.Duplicates:N0}\n" +
                    $"Supported files checked: {scanResult.Checked:N0}\n" +
                    $"Locations scanned: {folders.Count:N0}\n" +
                    $"Inaccessible locations/files: {scanResult.Inaccessible:N0}";
                if (cloudFolders is not null && cloudFolders.Count > 0) message += $"\nCloud folders selected: {cloudFolders.Count:N0}";
                if (databaseImport is not null) message += $"\nJustKaraoke database songs refreshed: {databaseImport.Songs.Count:N0}";
                if (databaseNote is not null) message += "\n\n" + databaseNote;
                SilentMessageBox.Show(message, fullSync ? "Sync Songs" : "Import Songs", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                ShowStatusText.Text = priorStatus;
                SilentMessageBox.Show("Song scan canceled. No files from this scan were added.", "Song Scan", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowStatusText.Text = priorStatus;
                SilentMessageBox.Show("Hoster Plus couldn't complete the song scan.\n\n" + ex.Message, "Song Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The field is cleared only if it still holds this scan's source, so a newer
                // source stored there is left in place.
                if (ReferenceEquals(_songScanCancellation, cancellation)) _songScanCancellation = null;
                cancellation.Dispose();
                ImportSongsButton.Content = "IMPORT KARAOKE SONGS";
                ImportSongsButton.ToolTip = "Choose one folder of newly downloaded songs to import";
                ImportSongsButton.IsEnabled = true;
                SyncSongsButton.Content = "SYNC SONGS";
                SyncSongsButton.ToolTip = "Scan every available drive and refresh the song catalog";
                SyncSongsButton.IsEnabled = true;
                SyncJustKaraokeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the root of every ready fixed, removable, network or optical drive, with no
        /// duplicates and sorted without regard to case, for example "C:\" and "D:\". A drive that
        /// throws while being checked is skipped and the rest are still listed.
        /// </summary>
        private static IReadOnlyList<string> GetAvailableSongScanRoots()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady) continue;
                    // Network shares are useful in studio environments. Removable and optical media are allowed
                    // so this can scan external drives and discs too.
                    if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable
                        or DriveType.Network or DriveType.CDRom)) continue;
                    roots.Add(drive.RootDirectory.FullName);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return roots.OrderBy(root => root, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Collects candidate cloud folders from three sources: well-known environment variables,
        /// cloud-named folders directly under the user profile, and drives whose volume label names
        /// a cloud service. Each candidate goes through Add, so only existing folders are kept and
        /// repeats collapse case-insensitively. The result is in no particular order.
        /// </summary>
        private static IReadOnlyList<string> GetKnownCloudScanRoots()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var variables = new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial", "Dropbox", "GoogleDrive" };
            foreach (var id in variables) Add(Environment.GetEnvironmentVariable(id));
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            try
            {
                // Only the first level of the profile is examined. A failure here ends the profile
                // step only, and the drive-label step below still runs.
                foreach (var dir in Directory.EnumerateDirectories(profile, "*", new EnumerationOptions { IgnoreInaccessible = true }))
                {
                    var name = Path.GetFileName(dir);
                    // Folder names starting with OneDrive or Dropbox match any suffix, for example
                    // "OneDrive - Work". The other names must match in full, ignoring case.
                    if (name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) || name.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase) || name.Equals("iCloud Drive", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("MEGA", StringComparison.OrdinalIgnoreCase) || name.Equals("Box", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("pCloud", StringComparison.OrdinalIgnoreCase)) Add(dir);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Mounted cloud drives are recognized by their volume label.
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Reading a volume label can throw on some drives. The try block lets such a
                    // drive be skipped while the loop carries on.
                    if (drive.IsReady && (drive.VolumeLabel.Contains("Google Drive", StringComparison.OrdinalIgnoreCase)
                        || drive.VolumeLabel.Contains("Dropbox", StringComparison.OrdinalIgnoreCase)
                        || drive.VolumeLabel.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))) Add(drive.RootDirectory.FullName);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return roots.ToArray();
            // Blank paths and paths that are not existing directories are ignored. Any exception
            // during the check is swallowed, so one bad candidate never stops the collection.
            void Add(string? path) { try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) roots.Add(path); } catch { } }
        }


        /// <summary>
        /// Walks every folder under the given roots and builds a map from singer name, ignoring
        /// case, to that singer's songs. Songs come from two sources: singer-related CSVs read by
        /// ReadSingerCsv and first-level subfolders of singer folders. Within one singer, a song
        /// whose full path is already listed is not added again.
        /// </summary>
        private static Dictionary<string, List<Song>> ScanSingerFolders(
            IEnumerable<string> roots,
            IReadOnlyList<Song> catalog,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, List<Song>>(StringComparer.OrdinalIgnoreCase);
            // These names are compared after NormalizeFolderToken has turned them into letters and
            // digits only. So a folder named "Singer Playlists" or "singer_playlists" both match
            // "singerplaylists".
            var singerFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "singer", "singers", "singerplaylist", "singerplaylists", "singerrotation",
                "singerrotations", "rotation", "rotations", "karaokesingers", "karaokesinger", "singerhistory"
            };
            var catalogOptions = new EnumerationOptions { IgnoreInaccessible = true };
            // Only catalog songs whose file exists right now can be matched. The key joins the
            // normalized title and artist, for example "Hello!" by "The Band" becomes
            // "hello|theband". When several songs share a key, the first one in catalog order is
            // used.
            var songsByTitleAndArtist = catalog
                .Where(song => !string.IsNullOrWhiteSpace(song.FilePath) && File.Exists(song.FilePath))
                .GroupBy(song => NormalizeSongMatch(song.Title) + "|" + NormalizeSongMatch(song.Artist), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // This is the title-only fallback. A title shared by two or more catalog songs maps to
            // null rather than to one of them. For example, two songs titled "Hello" leave the key
            // "hello" with no song, and titles that normalize to nothing are left out.
            var songsByTitle = catalog
                .Where(song => !string.IsNullOrWhiteSpace(song.FilePath) && File.Exists(song.FilePath))
                .GroupBy(song => NormalizeSongMatch(song.Title), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Key.Length > 0)
                .ToDictionary(
                    group => group.Key,
                    group => group.Count() == 1 ? group.First() : null,
                    StringComparer.OrdinalIgnoreCase);
            int checkedCount = 0;
            foreach (var root in roots)
            {
                var pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var current = pending.Pop();
                    // The counter here counts folders visited, not files. Progress is reported
                    // every 5,000 folders and once more at the end.
                    checkedCount++;
                    if (checkedCount % 5000 == 0) progress.Report(checkedCount);

                    // Scan only CSVs whose names clearly mark them as singer artifacts instead of opening every
                    // CSV on the drive, which would be slow and could treat unrelated CSVs as hosting data.
                    try
                    {
                        foreach (var csv in Directory.EnumerateFiles(current, "*.csv", catalogOptions))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var csvInfo = new FileInfo(csv);
                            // CSVs larger than 10 MB, which is 10,485,760 bytes, are skipped
                            // before any name check or read.
                            if (csvInfo.Length > 10 * 1024 * 1024) continue;
                            var fileName = Path.GetFileName(csv);
                            if (!(fileName.Contains("history", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Contains("singer", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Contains("rotation", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Contains("karafun", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Contains("playlist", StringComparison.OrdinalIgnoreCase))) continue;

                            foreach (var (singer, song) in ReadSingerCsv(csv, songsByTitleAndArtist, songsByTitle, cancellationToken))
                            {
                                // Singer names arrive exactly as ReadSingerCsv yields them.
                                // Because the dictionary ignores case, "Ann" and "ANN" share one
                                // list.
                                if (!result.TryGetValue(singer, out var songs)) result[singer] = songs = new List<Song>();
                                // A song is kept only if no song already listed for this singer
                                // has the same full path, compared without regard to case.
                                if (!songs.Any(existing => string.Equals(SafeFullPath(existing.FilePath), SafeFullPath(song.FilePath), StringComparison.OrdinalIgnoreCase))) songs.Add(song);
                            }
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }

                    // Also read singer playlist folders whose first-level child names are
                    // the singer names themselves and whose contents are the songs that singer prepared.
                    if (singerFolderNames.Contains(NormalizeFolderToken(Path.GetFileName(current))))
                    {
                        IEnumerable<string> singerFolders;
                        // The child list is taken up front with ToArray, so an enumeration failure
                        // surfaces inside this try block and results in an empty list.
                        try { singerFolders = Directory.EnumerateDirectories(current, "*", catalogOptions).ToArray(); }
                        catch (IOException) { singerFolders = Array.Empty<string>(); }
                        catch (UnauthorizedAccessException) { singerFolders = Array.Empty<string>(); }
                        foreach (var singerFolder in singerFolders)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var singerName = Path.GetFileName(singerFolder).Trim();
                            // Child folder names shorter than 2 or longer than 80 characters,
                            // after trimming, are not treated as singer names.
                            if (singerName.Length < 2 || singerName.Length > 80) continue;
                            var songs = ScanSingerSongFiles(singerFolder, catalogOptions, cancellationToken);
                            if (songs.Count == 0) continue;
                            if (!result.TryGetValue(singerName, out var playlist)) result[singerName] = playlist = new List<Song>();
                            // HashSet.Add returns false for a path already present. The filter
                            // therefore drops songs already on this singer's list and also repeats
                            // within the new batch.
                            var knownPaths = playlist.Select(song => SafeFullPath(song.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                            playlist.AddRange(songs.Where(song => knownPaths.Add(SafeFullPath(song.FilePath))));
                        }
                    }

                    // Limit recursion to normal folders so symlinks/reparse points cannot create a scan loop.
                    try
                    {
                        foreach (var child in Directory.EnumerateDirectories(current, "*", catalogOptions))
                        {
                            // Each child's attributes are checked on its own. A child that cannot
                            // be read is skipped while its siblings are still queued.
                            try { if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child); }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }

            progress.Report(checkedCount);
            return result;
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them, so "Don't Stop!" becomes "dontstop".
        /// Punctuation, spacing and case therefore never prevent a match.
        /// </summary>
        private static string NormalizeSongMatch(string value) => new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// Collects every file with an importable extension at any depth under one singer folder
        /// and turns each into a song through CreateSongFromFile. No CDG pairing check is made
        /// here. Directories that are reparse points are not entered, and entries or folders that
        /// cannot be read are skipped.
        /// </summary>
        private static List<Song> ScanSingerSongFiles(string singerFolder, EnumerationOptions options, CancellationToken cancellationToken)
        {
            var songs = new List<Song>();
            var pending = new Stack<string>();
            pending.Push(singerFolder);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var current = pending.Pop();
                try
                {
                    foreach (var entry in Directory.EnumerateFileSystemEntries(current, "*", options))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        FileAttributes attributes;
                        try { attributes = File.GetAttributes(entry); }
                        catch (IOException) { continue; }
                        catch (UnauthorizedAccessException) { continue; }

                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            if ((attributes & FileAttributes.ReparsePoint) == 0) pending.Push(entry);
                        }
                        else if (ImportableSongExtensions.Contains(Path.GetExtension(entry)))
                        {
                            songs.Add(CreateSongFromFile(SafeFullPath(entry)));
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return songs;
        }

        /// <summary>
        /// Same normalization as NormalizeSongMatch, used for comparing folder names against the
        /// singer folder list.
        /// </summary>
        private static string NormalizeFolderToken(string value) => new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// Reports whether a CDG file with the same base name sits beside the audio file, so
        /// "Song.mp3" looks for "Song.cdg". The CDG names of each folder are listed once and cached
        /// under the folder path. Later calls for that folder then do a set lookup instead of a
        /// disk read. Any I/O, access, argument or security error gives false.
        /// </summary>
        private bool HasKaraokeGraphics(string audioPath)
        {
            try
            {
                var directory = Path.GetDirectoryName(audioPath);
                if (string.IsNullOrWhiteSpace(directory)) return false;
                var cdgNames = _karaokeGraphicsByFolder.GetOrAdd(directory, directory =>
                {
                    // AttributesToSkip is set to None so that hidden or system CDG files are
                    // listed too.
                    var files = Directory.EnumerateFiles(directory, "*.cdg", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None });
                    return files
                        .Select(Path.GetFileName)
                        .OfType<string>()
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                });
                return cdgNames.Contains(Path.ChangeExtension(Path.GetFileName(audioPath), ".cdg"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the same pairing rules as ScanSongFolders to a single path. An MP4 counts only
        /// inside the given MP4 folder, and when that folder is null it never counts. An MP3 counts
        /// only with a sibling CDG, and a ZIP only with an inner CDG/MP3 pair. Any other extension,
        /// or any listed error, gives false.
        /// </summary>
        private static bool IsKaraokeSearchFile(string path, string? mp4Folder)
        {
            try
            {
                var extension = Path.GetExtension(path);
                if (extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                    return mp4Folder is not null && IsPathWithin(path, mp4Folder);
                if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                    return File.Exists(Path.ChangeExtension(path, ".cdg"));
                if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using var archive = ZipFile.OpenRead(path);
                    var names = archive.Entries.Select(e => e.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // A ZIP counts only when it pairs a CDG with its MP3.
                    return names.Any(n => n.EndsWith(".cdg", StringComparison.OrdinalIgnoreCase) && names.Contains(Path.ChangeExtension(n, ".mp3")));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or InvalidDataException or NotSupportedException) { }
            return false;
        }

        /// <summary>
        /// Walks the folders depth-first and returns the new songs together with counts of
        /// duplicates, supported files and inaccessible items. The caller's known-path set is
        /// extended as songs are accepted. Each resolved folder is visited once, and folders are
        /// visited in the order given.
        /// </summary>
        private static FolderScanResult ScanSongFolders(
            IEnumerable<string> folders,
            HashSet<string> knownPaths,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            IReadOnlyList<string>? cloudRoots = null,
            IReadOnlyList<string>? selectedCloudFolders = null)
        {
            var importedSongs = new List<Song>();
            // MP4 files count only inside the MP4 karaoke folder.
            var mp4LibraryRoot = GetMp4KaraokeFolder();
            int checkedFiles = 0;
            int supportedFiles = 0;
            int duplicates = 0;
            int inaccessible = 0;
            var scannedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The input is reversed before being pushed, so the first folder given ends up on top
            // and is scanned first. For example, folders A, B and C are popped as A, B, C.
            var pendingFolders = new Stack<string>(folders.Reverse());

            var enumerationOptions = new EnumerationOptions
            {
                // Skip no attributes and surface access errors so that anything
                // unreadable is counted as inaccessible.
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
                ReturnSpecialDirectories = false
            };

            while (pendingFolders.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = pendingFolders.Pop();

                try
                {
                    // Resolve junctions and symbolic links and scan each target
                    // exactly once. Folders that cannot be read are counted as
                    // inaccessible instead of aborting the whole sync.
                    var directoryInfo = new DirectoryInfo(folder);
                    if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        // A link is followed to its final target, so a junction and the folder it
                        // points to produce the same key below and are scanned once.
                        var target = directoryInfo.ResolveLinkTarget(returnFinalTarget: true);
                        if (target is not null) folder = target.FullName;
                    }

                    // The trailing separator is trimmed so that "D:\Songs\" and "D:\Songs" share
                    // one key.
                    var normalizedFolder = Path.GetFullPath(folder)
                        .TrimEnd(Path.DirectorySeparatorChar);
                    if (!scannedFolders.Add(normalizedFolder)) continue;

                    foreach (var path in Directory.EnumerateFileSystemEntries(folder, "*", enumerationOptions))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            var attributes = File.GetAttributes(path);
                            if ((attributes & FileAttributes.Directory) != 0)
                            {
                                // Subfolders are queued without being counted. Their link
                                // resolution and repeat check happen when they are popped.
                                pendingFolders.Push(path);
                                continue;
                            }

                            checkedFiles++;
                            // Progress is reported every 2,000 files checked. Each report is
                            // followed by a 10 ms pause.
                            if (checkedFiles % 2000 == 0)
                            {
                                progress.Report(checkedFiles);
                                // Yield regularly so a very large full sync never turns into a
                                // background task that starves file enumeration on slower drives.
                                Thread.Sleep(10);
                            }

                            var extension = Path.GetExtension(path);
                            if (!extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                                && !extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase)
                                && !extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                                && !extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Cloud clients can expose large placeholder files without
                            // downloading their actual media. Never import placeholders
                            // as though they are playable songs; count them so the user
                            // can make them available offline and sync again.
                            if ((attributes & FileAttributes.Offline) != 0)
                            {
                                // Offline placeholders count as inaccessible rather than as
                                // duplicates or supported files.
                                inaccessible++;
                                continue;
                            }

                            // CDG graphics are attached to their audio/video file, never imported independently.
                            if (extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase)) continue;

                            // A path already in the catalog counts as both a duplicate and a
                            // supported file before any pairing check, so existing songs are never
                            // re-examined.
                            if (knownPaths.Contains(SafeFullPath(path))) { duplicates++; supportedFiles++; continue; }

                            // An MP3 without a same-named CDG in its folder is skipped without
                            // being counted.
                            if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                                && !File.Exists(Path.ChangeExtension(path, ".cdg")))
                                continue;
                            // An MP4 outside the MP4 karaoke folder is skipped. When no such
                            // folder is set, every MP4 is skipped.
                            if (extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                                && (mp4LibraryRoot is null || !IsPathWithin(path, mp4LibraryRoot)))
                                continue;
                            if (knownPaths.Contains(SafeFullPath(path))) { duplicates++; supportedFiles++; continue; }

                            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                            {
                                // Opening a damaged archive throws InvalidDataException, which the
                                // catch below counts as inaccessible. An archive counts only when
                                // some entry "x.cdg" has a matching "x.mp3" at the same inner
                                // path.
                                using var archive = ZipFile.OpenRead(path);
                                var names = archive.Entries.Select(entry => entry.FullName)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                                if (!names.Any(name => name.EndsWith(".cdg", StringComparison.OrdinalIgnoreCase)
                                    && names.Contains(Path.ChangeExtension(name, ".mp3")))) continue;
                            }

                            supportedFiles++;
                            var fullPath = SafeFullPath(path);
                            if (knownPaths.Contains(fullPath))
                            {
                                duplicates++;
                                continue;
                            }

                            var song = CreateSongFromFile(fullPath);
                            // The new path goes into the shared set, so the same file reached
                            // again through another route is counted as a duplicate instead of
                            // being imported twice.
                            knownPaths.Add(fullPath);
                            importedSongs.Add(song);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidDataException)
                        {
                            // Cloud drives and DRM'd shortcut files can throw while
                            // reading metadata. Count the file and keep the sync going.
                            inaccessible++;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // A folder that cannot be opened or listed counts once as inaccessible, and
                    // the walk continues with the next queued folder.
                    inaccessible++;
                }
            }

            // A final report gives the exact total, since the periodic reports fire only on
            // multiples of 2,000.
            progress.Report(checkedFiles);
            return new FolderScanResult(importedSongs, duplicates, supportedFiles) { Inaccessible = inaccessible };
        }
    }
}
