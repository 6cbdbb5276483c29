/*
 * Builds a singer-history browser: a filtered, sorted list of singers and, for the selected
 * singer, a grid of the distinct songs they sang, each matched back to the song catalog. On load,
 * a background task groups history by trimmed singer name and builds lookup indexes over only
 * those catalog songs that some history entry could match; until that finishes, _indexesReady
 * keeps loading and singer actions switched off. Selecting a singer runs ShowSingerSongsAsync,
 * which resolves each song by path, file name, title and artist, or title alone, and drops stale
 * results through _songRequestVersion. Rename, delete and merge first call caller-supplied
 * callbacks, then rewrite the window's own arrays and rebuild the singer list. Adding songs hands
 * either the selected row or the singer's whole loaded list to caller delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TordaLio
{
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// History rows for every singer; rename, delete and merge replace rows or the whole array,
        /// so later regrouping reflects the edited names.
        /// </summary>
        private KaraokeHistoryEntry[] _history;
        /// <summary>
        /// Singer names shown even when they have no history rows; they are unioned with the
        /// history singers to build _allSingers.
        /// </summary>
        private string[] _knownSingerNames;
        private readonly Song[] _catalog;
        /// <summary>
        /// Awaited by AddAllSongsAndSinger_Click with the singer's name and the full loaded song
        /// list.
        /// </summary>
        private readonly Func<string, IReadOnlyList<SingerHistorySong>, Task> _addAllSongsAndSinger;
        private readonly Action<SingerHistorySong> _addSelectedSong;
        /// <summary>
        /// Entries played this session; renames, deletes and merges keep them in step, and
        /// MarkSongPlayed appends to them.
        /// </summary>
        private KaraokeHistoryEntry[] _songsSungThisSession;
        /// <summary>
        /// Sorted, case-insensitively distinct union of history singers and known names;
        /// RefreshSingerList filters this array.
        /// </summary>
        private string[] _allSingers = Array.Empty<string>();
        /// <summary>
        /// Keys are trimmed names compared ignoring case, so "Ann " and "ann" land under one key
        /// spelled like the first entry seen.
        /// </summary>
        private IReadOnlyDictionary<string, KaraokeHistoryEntry[]> _historyBySinger = new Dictionary<string, KaraokeHistoryEntry[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Disc id of the first catalog song at each normalized path; used when a resolved catalog
        /// song has no disc id of its own.
        /// </summary>
        private IReadOnlyDictionary<string, string> _discIdsByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyDictionary<string, Song> _catalogByPath = new Dictionary<string, Song>(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyDictionary<string, Song[]> _catalogByFileName = new Dictionary<string, Song[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are NormalizeSongText forms, so plain ordinal tuple equality is enough; both halves
        /// are already uppercased letters and digits.
        /// </summary>
        private IReadOnlyDictionary<(string Title, string Artist), Song[]> _catalogByTitleArtist = new Dictionary<(string Title, string Artist), Song[]>();
        private IReadOnlyDictionary<string, Song[]> _catalogByTitle = new Dictionary<string, Song[]>(StringComparer.Ordinal);
        /// <summary>
        /// Unfiltered rows for the loaded singer; ApplySongFilter always derives the grid view from
        /// this array, never from the filtered view.
        /// </summary>
        private SingerHistorySong[] _selectedSingerSongs = Array.Empty<SingerHistorySong>();
        /// <summary>
        /// Name whose rows are in _selectedSingerSongs; it is null while a load runs, which makes
        /// AddAllSongsAndSinger_Click refuse to add.
        /// </summary>
        private string _songsLoadedForSinger;
        /// <summary>
        /// Stays false until the Loaded work succeeds; it gates ShowSingerSongsAsync and the
        /// rename, delete and merge buttons.
        /// </summary>
        private bool _indexesReady;
        /// <summary>
        /// Set while the window clears SingerSearchBox itself, so the TextChanged handler does not
        /// rebuild the list before the new arrays and preferred selection are in place.
        /// </summary>
        private bool _refreshingSingerNames;
        private readonly Func<Window, string, string> _renameSinger;
        private readonly Func<Window, string, bool> _deleteSinger;
        private readonly Func<Window, string, string, bool> _mergeSingers;
        /// <summary>
        /// Incremented by each song load and by each rename, delete or merge; a load whose captured
        /// number no longer matches after its await discards its rows.
        /// </summary>
        private int _songRequestVersion;
        /// <summary>
        /// Merge picks: destination is box 1, the name that is kept; source is box 2, the name
        /// folded into it.
        /// </summary>
        private string _mergeDestination;
        private string _mergeSource;
        /// <summary>
        /// Which box the next double-click fills: 1 for the kept name, 2 for the merged-away name.
        /// </summary>
        private int _mergePickTarget = 2;

        public HistoryWindow(
            IReadOnlyList<KaraokeHistoryEntry> history,
            IReadOnlyList<Song> catalog,
            Func<string, IReadOnlyList<SingerHistorySong>, Task> addAllSongsAndSinger,
            Action<SingerHistorySong> addSelectedSong,
            IReadOnlyList<KaraokeHistoryEntry> songsSungThisSession,
            Func<Window, string, string> renameSinger = null,
            IReadOnlyList<string> knownSingerNames = null,
            Func<Window, string, bool> deleteSinger = null,
            Func<Window, string, string, bool> mergeSingers = null)
        {
            // Every incoming list is copied to an array, so the in-place edits made by rename and
            // merge change these arrays, not the caller's collections. A null rename, delete or
            // merge callback leaves its button disabled.
            InitializeComponent();
            _addAllSongsAndSinger = addAllSongsAndSinger;
            _addSelectedSong = addSelectedSong;
            _renameSinger = renameSinger;
            _deleteSinger = deleteSinger;
            _mergeSingers = mergeSingers;
            _songsSungThisSession = songsSungThisSession.ToArray();
            _history = history.ToArray();
            _knownSingerNames = knownSingerNames?.ToArray() ?? Array.Empty<string>();
            _catalog = catalog.ToArray();
            // The list stays disabled until the indexes are built, so no selection can start a
            // lookup against empty dictionaries.
            SingerNamesList.IsEnabled = false;
            HistoryCountText.Text = $"Preparing song matches for {_catalog.Length:N0} catalog songs…";

            // The heavy grouping and indexing run on the thread pool after the window has
            // appeared; the code after the await resumes on the UI thread, where the fields and
            // controls are assigned.
            Loaded += async (_, _) =>
            {
                try
                {
                    var result = await Task.Run(() =>
                    {
                        // Rows with blank singers are dropped; each group's key is the trimmed
                        // spelling of its first row.
                        var historyBySinger = _history
                            .Where(entry => !string.IsNullOrWhiteSpace(entry.Singer))
                            .GroupBy(entry => entry.Singer.Trim(), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
                        // Distinct keeps the first spelling it meets, so when a known name differs
                        // from a history name only in case, the history spelling is listed.
                        string[] singers = historyBySinger.Keys.Concat(_knownSingerNames)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(singer => singer, StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                        return (Indexes: BuildCatalogIndexes(_catalog, _history), HistoryBySinger: historyBySinger, Singers: singers);
                    });
                    // Fields are assigned only after every index exists, so _indexesReady never
                    // turns true with a partial set.
                    _discIdsByPath = result.Indexes.DiscIdsByPath;
                    _catalogByPath = result.Indexes.ByPath;
                    _catalogByFileName = result.Indexes.ByFileName;
                    _catalogByTitleArtist = result.Indexes.ByTitleArtist;
                    _catalogByTitle = result.Indexes.ByTitle;
                    _historyBySinger = result.HistoryBySinger;
                    _allSingers = result.Singers;
                    _indexesReady = true;
                    SingerNamesList.IsEnabled = true;
                    HistoryCountText.Text = $"{_allSingers.Length:N0} singers • {_history.Length:N0} history entries";
                    // With nothing selected yet, this selects the first singer, and the resulting
                    // SelectionChanged loads that singer's songs.
                    RefreshSingerList();
                }
                catch (Exception ex)
                {
                    // On failure _indexesReady stays false and the list stays disabled, so the
                    // window shows only this message.
                    HistoryCountText.Text = "History could not be prepared: " + ex.Message;
                }
            };
        }

        /// <summary>
        /// Works in two passes: it first collects every path, file name, title and artist pair, and
        /// bare title that history could look up, then keeps only catalog songs hitting at least
        /// one of them. For example, a 50,000-song catalog against history naming 300 songs yields
        /// indexes over roughly those few hundred songs. The results feed ResolveCatalogSong and
        /// the disc id fallback in ShowSingerSongsAsync.
        /// </summary>
        private static HistoryCatalogIndexes BuildCatalogIndexes(Song[] catalog, KaraokeHistoryEntry[] history)
        {
            var requestedPaths = history
                .Where(entry => !string.IsNullOrWhiteSpace(entry.SongPath))
                .Select(entry => NormalizePath(entry.SongPath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var requestedFileNames = history
                .Where(entry => !string.IsNullOrWhiteSpace(entry.SongPath))
                .Select(entry => Path.GetFileName(entry.SongPath))
                .Where(fileName => fileName.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Both orders are added because entries may hold title and artist swapped; an entry
            // with title "Band B" and artist "Song A" still keeps the catalog song "Song A" by
            // "Band B". ResolveCatalogSong later tries the swapped order too.
            var requestedTitleArtists = history
                .SelectMany(entry => new[]
                {
                    (Title: NormalizeSongText(entry.SongTitle), Artist: NormalizeSongText(entry.SongArtist)),
                    (Title: NormalizeSongText(entry.SongArtist), Artist: NormalizeSongText(entry.SongTitle))
                })
                .ToHashSet();
            // Bare-title keys come only from entries without an artist, which matches the
            // title-only fallback in ResolveCatalogSong.
            var requestedTitles = history
                .Where(entry => string.IsNullOrWhiteSpace(entry.SongArtist))
                .Select(entry => NormalizeSongText(entry.SongTitle))
                .ToHashSet(StringComparer.Ordinal);
            var relevantCatalog = catalog.Where(song =>
            {
                // Catalog songs without a file path are excluded here, so they never appear in any
                // index.
                if (string.IsNullOrWhiteSpace(song.FilePath))
                    return false;

                string fileName = Path.GetFileName(song.FilePath);
                return requestedPaths.Contains(NormalizePath(song.FilePath)) ||
                    requestedFileNames.Contains(fileName) ||
                    requestedTitleArtists.Contains((NormalizeSongText(song.Title), NormalizeSongText(song.Artist))) ||
                    requestedTitles.Contains(NormalizeSongText(song.Title));
            }).ToArray();

            // When several songs share one normalized path, the first one's disc id wins.
            var discIdsByPath = relevantCatalog
                .Where(song => !string.IsNullOrWhiteSpace(song.FilePath) && !string.IsNullOrWhiteSpace(song.DiscId))
                .GroupBy(song => NormalizePath(song.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().DiscId, StringComparer.OrdinalIgnoreCase);
            // Duplicates at the same normalized path collapse to the first song.
            var catalogByPath = relevantCatalog
                .Where(song => !string.IsNullOrWhiteSpace(song.FilePath))
                .GroupBy(song => NormalizePath(song.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // File-name groups keep every song, because ResolveCatalogSong needs to know whether a
            // file name is ambiguous.
            var catalogByFileName = relevantCatalog
                .Where(song => !string.IsNullOrWhiteSpace(song.FilePath))
                .GroupBy(song => Path.GetFileName(song.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
            var catalogByTitleArtist = relevantCatalog
                .GroupBy(song => (Title: NormalizeSongText(song.Title), Artist: NormalizeSongText(song.Artist)))
                .ToDictionary(group => group.Key, group => group.ToArray());
            var catalogByTitle = relevantCatalog
                .GroupBy(song => NormalizeSongText(song.Title), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

            return new HistoryCatalogIndexes(discIdsByPath, catalogByPath, catalogByFileName, catalogByTitleArtist, catalogByTitle);
        }

        /// <summary>
        /// Ignores text changes that the window makes itself during rename, delete or merge
        /// refreshes.
        /// </summary>
        private void SingerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_refreshingSingerNames)
                RefreshSingerList();
        }

        /// <summary>
        /// Rebuilds the visible singer list while keeping a selection when it can. A
        /// preferredSinger overrides the current selection; rename and merge use this to land on
        /// the resulting name.
        /// </summary>
        private void RefreshSingerList(string preferredSinger = null)
        {
            // Read before ItemsSource is replaced, because replacing the items can clear the
            // current selection.
            string previousSelection = preferredSinger ?? SingerNamesList.SelectedItem as string;
            string query = SingerSearchBox?.Text.Trim() ?? string.Empty;
            // A case-insensitive substring match; an empty or all-space query shows every singer.
            string[] visibleSingers = string.IsNullOrEmpty(query)
                ? _allSingers
                : _allSingers.Where(singer => singer.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();

            SingerNamesList.ItemsSource = visibleSingers;
            if (previousSelection != null && visibleSingers.Contains(previousSelection, StringComparer.OrdinalIgnoreCase))
            {
                // The list's own string is selected, because SelectedItem matches by string
                // equality, which is case-sensitive: "ann" would not select "Ann".
                SingerNamesList.SelectedItem = visibleSingers.First(singer =>
                    singer.Equals(previousSelection, StringComparison.OrdinalIgnoreCase));
            }
            else if (visibleSingers.Length > 0)
            {
                // Selecting index 0 raises SelectionChanged, which loads that singer's songs.
                SingerNamesList.SelectedIndex = 0;
            }
            else
            {
                // When no singer is visible there is no selection change to clear the song pane,
                // so it is cleared directly.
                _ = ShowSingerSongsAsync(null);
            }
        }

        private async void SingerNamesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Button states are recomputed on every selection change. Merge also needs at least
            // two singers to choose from.
            DeleteHistorySingerButton.IsEnabled = _indexesReady && _deleteSinger != null &&
                SingerNamesList.SelectedItem is string;
            MergeHistorySingerButton.IsEnabled = _indexesReady && _mergeSingers != null &&
                _allSingers.Length > 1 && SingerNamesList.SelectedItem is string;
            EditHistorySingerNameButton.IsEnabled = _indexesReady && _renameSinger != null &&
                SingerNamesList.SelectedItem is string;

            try
            {
                // Exceptions are caught here, because this handler is async void and nothing
                // awaits it.
                await ShowSingerSongsAsync(SingerNamesList.SelectedItem as string);
            }
            catch (Exception ex)
            {
                SelectedSingerCountText.Text = "• Could not load songs";
                HistoryCountText.Text = "History lookup failed: " + ex.Message;
            }
        }

        private void EditSingerName_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the indexes are ready, when no rename callback exists, or when no
            // singer is selected.
            if (!_indexesReady || _renameSinger == null || SingerNamesList.SelectedItem is not string originalName)
                return;

            // Closes any open merge, whose picked names could go stale after the rename.
            CancelSingerMerge();
            string renamedSinger = _renameSinger(this, originalName);
            // A blank result or the exact same text cancels the rename. A case-only change such as
            // "ann" to "Ann" passes and is applied.
            if (string.IsNullOrWhiteSpace(renamedSinger) ||
                renamedSinger == originalName)
            {
                return;
            }

            // Makes any song load still running for the old name drop its result.
            _songRequestVersion++;

            for (int i = 0; i < _history.Length; i++)
            {
                // Rows are matched on their trimmed name ignoring case, the same rule that built
                // the _historyBySinger keys.
                if (_history[i].Singer.Trim().Equals(originalName, StringComparison.OrdinalIgnoreCase))
                    _history[i] = _history[i] with { Singer = renamedSinger };
            }

            for (int i = 0; i < _songsSungThisSession.Length; i++)
            {
                if (_songsSungThisSession[i].Singer.Trim().Equals(originalName, StringComparison.OrdinalIgnoreCase))
                    _songsSungThisSession[i] = _songsSungThisSession[i] with { Singer = renamedSinger };
            }

            // Regroups from scratch with the same rules as the initial load, so the renamed rows
            // form one key.
            _historyBySinger = _history
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Singer))
                .GroupBy(entry => entry.Singer.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < _knownSingerNames.Length; i++)
            {
                if (_knownSingerNames[i].Equals(originalName, StringComparison.OrdinalIgnoreCase))
                    _knownSingerNames[i] = renamedSinger;
            }

            // Rebuilds the singer union with the same distinct and sort rules used on load.
            _allSingers = _historyBySinger.Keys.Concat(_knownSingerNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The search box is cleared so the renamed singer is visible. The flag stops
            // TextChanged from refreshing first, which would select the first singer and start a
            // load for them.
            _refreshingSingerNames = true;
            try
            {
                SingerSearchBox.Clear();
            }
            finally
            {
                _refreshingSingerNames = false;
            }

            HistoryCountText.Text = $"{_allSingers.Length:N0} singers • {_history.Length:N0} history entries";
            // Selects the new name, which reloads the songs under it.
            RefreshSingerList(renamedSinger);
        }

        /// <summary>
        /// Shared by delete (destination null: rows for name are removed) and merge (rows for name
        /// are relabeled to destination). OrderBy is stable and puts the destination's existing
        /// rows first, so each regrouped key takes their spelling. For example, merging "bob" into
        /// "Bob" groups all rows under "Bob". With a null destination every row sorts as 1, so the
        /// order is unchanged.
        /// </summary>
        private void RefreshAfterHistoryAction(string name, string destination)
        {
            _songRequestVersion++;
            _history = _history.OrderBy(entry => entry.Singer.Trim().Equals(destination, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .Where(entry => destination != null || !entry.Singer.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Singer.Trim().Equals(name, StringComparison.OrdinalIgnoreCase) ? entry with { Singer = destination } : entry)
                .ToArray();
            _songsSungThisSession = _songsSungThisSession
                .Where(entry => destination != null || !entry.Singer.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Singer.Trim().Equals(name, StringComparison.OrdinalIgnoreCase) ? entry with { Singer = destination } : entry)
                .ToArray();
            _knownSingerNames = _knownSingerNames
                .Where(item => destination != null || !item.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Equals(name, StringComparison.OrdinalIgnoreCase) ? destination : item)
                .ToArray();
            // Regroups with the same rules as the initial load: blank singers dropped, names trimmed.
            _historyBySinger = _history.Where(entry => !string.IsNullOrWhiteSpace(entry.Singer))
                .GroupBy(entry => entry.Singer.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
            _allSingers = _historyBySinger.Keys.Concat(_knownSingerNames).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
            _refreshingSingerNames = true;
            try { SingerSearchBox.Clear(); } finally { _refreshingSingerNames = false; }
            HistoryCountText.Text = $"{_allSingers.Length:N0} singers • {_history.Length:N0} history entries";
            // After a delete, destination is null, so RefreshSingerList falls back to the current
            // selection. That name is gone, so the first visible singer is selected.
            RefreshSingerList(destination);
        }

        /// <summary>
        /// Local state changes only when the delete callback returns true; a null callback makes
        /// the Invoke result null, so nothing changes.
        /// </summary>
        private void DeleteSinger_Click(object sender, RoutedEventArgs e)
        {
            CancelSingerMerge();
            if (!_indexesReady || SingerNamesList.SelectedItem is not string name)
                return;
            if (_deleteSinger?.Invoke(this, name) == true)
                RefreshAfterHistoryAction(name, null);
        }

        private void MergeSingers_Click(object sender, RoutedEventArgs e)
        {
            // Opens the merge panel with the selected singer in box 1, the kept name. Box 2 is
            // armed for the next double-click.
            if (!_indexesReady || _mergeSingers == null || SingerNamesList.SelectedItem is not string destination) return;
            _mergeDestination = destination;
            _mergeSource = null;
            MergeKeepNameBox.Text = destination;
            MergeFromNameBox.Clear();
            MergeSingerPanel.Visibility = Visibility.Visible;
            // Clearing the search shows every singer. Its TextChanged refresh keeps the current
            // selection.
            SingerSearchBox.Clear();
            ChooseMergeTarget(2);
        }

        /// <summary>
        /// A thicker border marks the box the next double-click fills. Focus moves to the search
        /// box so the user can type to find a singer.
        /// </summary>
        private void ChooseMergeTarget(int number)
        {
            _mergePickTarget = number;
            MergeKeepNameBox.BorderThickness = new Thickness(number == 1 ? 3 : 1);
            MergeFromNameBox.BorderThickness = new Thickness(number == 2 ? 3 : 1);
            MergeSingerInstructions.Text = "1. Click box 1, then double-click the FIRST singer on the left.\n" +
                "2. Click box 2, then double-click the SECOND singer on the left.\n" +
                "Use FIND SINGER to search. Box 1 is the name you KEEP.";
            // Checked on every call, since either box may have changed since the last check.
            ApplySingerMergeButton.IsEnabled = ValidMergeSelection();
            SingerSearchBox.Focus();
            SingerSearchBox.SelectAll();
        }

        /// <summary>
        /// Both names must be picked, must differ ignoring case, and must still be present in the
        /// current singer list.
        /// </summary>
        private bool ValidMergeSelection() =>
            _mergeDestination != null && _mergeSource != null &&
            !_mergeDestination.Equals(_mergeSource, StringComparison.OrdinalIgnoreCase) &&
            _allSingers.Contains(_mergeDestination, StringComparer.OrdinalIgnoreCase) &&
            _allSingers.Contains(_mergeSource, StringComparer.OrdinalIgnoreCase);

        private void MergeKeepNameBox_Click(object sender, MouseButtonEventArgs e)
        {
            ChooseMergeTarget(1);
            // Marks the mouse event handled so later handlers along its route do not process it.
            e.Handled = true;
        }

        private void MergeFromNameBox_Click(object sender, MouseButtonEventArgs e)
        {
            ChooseMergeTarget(2);
            e.Handled = true;
        }

        private void SingerNamesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks act only while the merge panel is open.
            if (MergeSingerPanel.Visibility != Visibility.Visible || e.OriginalSource is not DependencyObject element) return;
            // ContainerFromElement maps the clicked visual back to its ListBoxItem, so
            // double-clicks on a scrollbar or empty space are ignored.
            if (ItemsControl.ContainerFromElement(SingerNamesList, element) is not ListBoxItem item ||
                item.Content is not string name) return;
            PickMergeSinger(name);
            e.Handled = true;
        }

        private void PickMergeSinger(string name)
        {
            // A box 1 pick sets the kept name. If it equals the box 2 name, box 2 is cleared, and
            // box 2 is then armed for the next pick.
            if (_mergePickTarget == 1)
            {
                _mergeDestination = name;
                MergeKeepNameBox.Text = name;
                if (string.Equals(_mergeSource, name, StringComparison.OrdinalIgnoreCase))
                {
                    _mergeSource = null;
                    MergeFromNameBox.Clear();
                }
                ChooseMergeTarget(2);
                return;
            }
            // Box 2 refuses the kept name, so the two boxes can never hold the same singer.
            if (string.Equals(_mergeDestination, name, StringComparison.OrdinalIgnoreCase))
            {
                MergeSingerInstructions.Text = "Choose a different singer for box 2. Box 1 is the name you are keeping.";
                return;
            }
            _mergeSource = name;
            MergeFromNameBox.Text = name;
            ApplySingerMergeButton.IsEnabled = ValidMergeSelection();
            MergeSingerInstructions.Text = "Both singers are selected. Click MERGE to combine their songs.\n" +
                "The FIRST singer in box 1 is the name you KEEP.";
        }

        private void ApplySingerMerge_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidMergeSelection() || _mergeSingers == null) return;
            // Copied to locals first, because CancelSingerMerge nulls both fields before the
            // refresh uses them.
            string destination = _mergeDestination, source = _mergeSource;
            if (_mergeSingers(this, destination, source))
            {
                CancelSingerMerge();
                // The source's rows, session entries and known name are relabeled to the
                // destination.
                RefreshAfterHistoryAction(source, destination);
            }
        }

        private void CancelSingerMerge()
        {
            MergeSingerPanel.Visibility = Visibility.Collapsed;
            _mergeDestination = null;
            _mergeSource = null;
            ApplySingerMergeButton.IsEnabled = false;
        }

        private void CancelSingerMerge_Click(object sender, RoutedEventArgs e) => CancelSingerMerge();

        private void History_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the merge panel only while it is open; otherwise the key passes
            // through unhandled.
            if (e.Key == Key.Escape && MergeSingerPanel.Visibility == Visibility.Visible)
            {
                CancelSingerMerge();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears the song pane synchronously, builds one row per distinct song on the thread pool,
        /// and publishes the rows only if no newer load or edit has started meanwhile.
        /// </summary>
        private async Task ShowSingerSongsAsync(string singer)
        {
            if (!_indexesReady) return;
            // For example, clicking singer A claims version 5 and then clicking B claims 6; when
            // A's work returns, 5 no longer matches 6 and A's rows are dropped.
            int requestVersion = ++_songRequestVersion;
            // Marks nothing as loaded, so Add All refuses to run until this load finishes.
            _songsLoadedForSinger = null;
            _selectedSingerSongs = Array.Empty<SingerHistorySong>();
            HistoryGrid.ItemsSource = _selectedSingerSongs;
            AddAllHistorySongsButton.IsEnabled = false;
            AddSelectedHistorySongButton.IsEnabled = false;
            SelectedSingerText.Text = singer ?? string.Empty;
            if (string.IsNullOrWhiteSpace(singer))
            {
                SelectedSingerCountText.Text = "";
                return;
            }
            SelectedSingerCountText.Text = "• Loading songs…";
            // A known name with no history rows gets an empty array and shows "0 songs in
            // history".
            var singerHistory = _historyBySinger.TryGetValue(singer, out var entries)
                ? entries
                : Array.Empty<KaraokeHistoryEntry>();
            // Plays marked while the window is open are only in the session list; those already
            // among the history rows are not counted again.
            singerHistory = singerHistory.Concat(_songsSungThisSession
                .Where(played => string.Equals(played.Singer?.Trim(), singer, StringComparison.OrdinalIgnoreCase))
                .Except(singerHistory)).ToArray();

            // Rows group by normalized path, or by title and artist joined with U+001F when no
            // path is stored, so repeats of a song collapse into one row. The separator keeps "AB"
            // plus "C" apart from "A" plus "BC". Keys compare ignoring case.
            SingerHistorySong[] selectedSingerSongs = await Task.Run(() => singerHistory
                .GroupBy(entry => string.IsNullOrWhiteSpace(entry.SongPath)
                    ? entry.SongTitle + "\u001F" + entry.SongArtist
                    : NormalizePath(entry.SongPath), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // The first row in the group supplies key change, multiplex, tempo and names;
                    // later repeats add only to the count.
                    var first = group.First();
                    string historyPath = first.SongPath ?? string.Empty;
                    var catalogSong = ResolveCatalogSong(first);
                    // The catalog's current path is preferred over the stored one, so the location
                    // points at a file that existed when the match was made.
                    string location = catalogSong?.FilePath ?? historyPath;
                    string discId = catalogSong?.DiscId;
                    // Falls back to the disc id indexed for this location's normalized path.
                    if (string.IsNullOrWhiteSpace(discId))
                        _discIdsByPath.TryGetValue(NormalizePath(location), out discId);
                    string songName = first.SongTitle;
                    string artist = first.SongArtist;
                    // When the stored title and artist equal the catalog's artist and title, the
                    // row shows the catalog's order instead. The comparison uses normalized text.
                    if (catalogSong != null &&
                        NormalizeSongText(songName) == NormalizeSongText(catalogSong.Artist) &&
                        NormalizeSongText(artist) == NormalizeSongText(catalogSong.Title))
                    {
                        songName = catalogSong.Title;
                        artist = catalogSong.Artist;
                    }
                    return new SingerHistorySong(
                        first.KeyChange,
                        first.Multiplex,
                        songName,
                        artist,
                        discId ?? string.Empty,
                        group.Count(entry => !entry.IsSongLibraryEntry),
                        location,
                        catalogSong?.FilePath ?? string.Empty)
                    {
                        TempoPercent = first.TempoPercent
                    };
                })
                .OrderBy(song => song.SongName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(song => song.Artist, StringComparer.OrdinalIgnoreCase)
                .ToArray());

            // A newer load or edit started during the await, so this result is stale.
            if (requestVersion != _songRequestVersion)
                return;

            _selectedSingerSongs = selectedSingerSongs;
            _songsLoadedForSinger = singer;
            SelectedSingerCountText.Text = $"• {_selectedSingerSongs.Length:N0} songs in history";
            // Applies whatever text is in the song search box to the new rows.
            ApplySongFilter();
            AddAllHistorySongsButton.IsEnabled = _selectedSingerSongs.Length > 0;
            AddSelectedHistorySongButton.IsEnabled = _selectedSingerSongs.Length > 0;
        }

        public async void MarkSongPlayed(KaraokeHistoryEntry entry)
        {
            // The entry is always recorded; the song pane reloads only once the indexes are ready.
            _songsSungThisSession = _songsSungThisSession.Append(entry).ToArray();
            if (!_indexesReady) return;
            try
            {
                // Reloads the currently selected singer, so the new play is reflected in their
                // rows.
                await ShowSingerSongsAsync(SingerNamesList.SelectedItem as string);
            }
            catch (Exception ex)
            {
                HistoryCountText.Text = "History refresh failed: " + ex.Message;
            }
        }

        private bool WasSungThisSession(string singer, KaraokeHistoryEntry historyEntry)
        {
            return _songsSungThisSession.Any(played =>
                string.Equals(played.Singer?.Trim(), singer, StringComparison.OrdinalIgnoreCase) &&
                (SameSongPath(played.SongPath, historyEntry.SongPath) || SameSongTitleAndArtist(played, historyEntry)));
        }

        private static bool SameSongPath(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return false;
            return string.Equals(NormalizePath(first), NormalizePath(second), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameSongTitleAndArtist(KaraokeHistoryEntry first, KaraokeHistoryEntry second)
        {
            return NormalizeSongText(first.SongTitle) == NormalizeSongText(second.SongTitle) &&
                NormalizeSongText(first.SongArtist) == NormalizeSongText(second.SongArtist);
        }

        private void SongSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySongFilter();
        }

        /// <summary>
        /// Matches a case-insensitive substring in song name, artist, disc id or location. An empty
        /// or all-space query shows every row for the loaded singer.
        /// </summary>
        private void ApplySongFilter()
        {
            string query = SongSearchBox?.Text.Trim() ?? string.Empty;
            HistoryGrid.ItemsSource = string.IsNullOrEmpty(query)
                ? _selectedSingerSongs
                : _selectedSingerSongs
                    .Where(song =>
                        song.SongName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        song.Artist.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        song.DiscId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        song.Location.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
        }

        private void AddSelectedSong_Click(object sender, RoutedEventArgs e)
        {
            // Commits any in-progress cell edit, then the row, so the row object handed off holds
            // the values just typed.
            HistoryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            HistoryGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (HistoryGrid.SelectedItem is not SingerHistorySong selectedSong)
            {
                SilentMessageBox.Show(
                    this,
                    "Select a song from the history list first.",
                    "Add Selected Song",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None,
                    MessageBoxOptions.None);
                return;
            }

            // The grid's row object itself is passed, edits included.
            _addSelectedSong(selectedSong);
        }

        private async void AddAllSongsAndSinger_Click(object sender, RoutedEventArgs e)
        {
            HistoryGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            HistoryGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var singer = SingerNamesList.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(singer))
            {
                SilentMessageBox.Show(
                    this,
                    "Choose a singer from the alphabetical list first.",
                    "Add All Songs and Singer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None,
                    MessageBoxOptions.None);
                return;
            }

            // The selection can change while a load is still running; this check ensures
            // _selectedSingerSongs belongs to the singer being added.
            if (!string.Equals(_songsLoadedForSinger, singer, StringComparison.OrdinalIgnoreCase))
            {
                SilentMessageBox.Show(
                    this,
                    "That singer's songs are still loading. Wait a moment, then try again.",
                    "Singer History",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None,
                    MessageBoxOptions.None);
                return;
            }

            if (sender is Button addAllButton)
                addAllButton.IsEnabled = false;
            // Rename is off while the add runs. The finally block re-derives rename, delete and
            // merge from the same conditions SelectionChanged uses.
            EditHistorySingerNameButton.IsEnabled = false;
            object originalButtonContent = (sender as Button)?.Content;
            string originalStatus = HistoryCountText.Text;
            if (sender is Button busyButton)
                busyButton.Content = "ADDING SONGS…";
            HistoryCountText.Text = $"Adding {_selectedSingerSongs.Length:N0} songs for {singer} to the rotation…";
            try
            {
                // Passes the whole loaded list, not the filtered grid view.
                await _addAllSongsAndSinger(singer, _selectedSingerSongs);
                HistoryCountText.Text = $"Finished adding songs for {singer}.";
                if (sender is Button doneButton)
                {
                    // On success the button's original label is restored and it is re-enabled.
                    doneButton.Content = originalButtonContent;
                    doneButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                SilentMessageBox.Show(
                    this,
                    "Songs could not be added: " + ex.Message,
                    "Singer History",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.None,
                    MessageBoxOptions.None);
                if (sender is Button errorButton)
                {
                    errorButton.Content = originalButtonContent;
                    errorButton.IsEnabled = true;
                }
                // On failure the status line returns to what it showed before the add started.
                HistoryCountText.Text = originalStatus;
            }
            finally
            {
                DeleteHistorySingerButton.IsEnabled = _indexesReady && _deleteSinger != null &&
                    SingerNamesList.SelectedItem is string;
                MergeHistorySingerButton.IsEnabled = _indexesReady && _mergeSingers != null &&
                    _allSingers.Length > 1 && SingerNamesList.SelectedItem is string;
                EditHistorySingerNameButton.IsEnabled = _indexesReady && _renameSinger != null &&
                    SingerNamesList.SelectedItem is string;
            }
        }

        /// <summary>
        /// Produces a full path for comparisons; relative paths resolve against the process's
        /// current directory. Input that Path.GetFullPath rejects falls back to the trimmed text
        /// instead of throwing.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return Path.GetFullPath(path.Trim());
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Tries matches from strongest to weakest and returns the first unambiguous one whose file
        /// exists on disk: exact path, then a unique existing file with the same name, then title
        /// and artist (straight, then swapped), then several copies sharing one disc id, then title
        /// only when there is no artist. It returns null when every step fails or stays ambiguous.
        /// </summary>
        private Song ResolveCatalogSong(KaraokeHistoryEntry entry)
        {
            string storedPath = entry.SongPath?.Trim() ?? string.Empty;
            if (storedPath.Length > 0)
            {
                string normalizedPath = NormalizePath(storedPath);
                if (_catalogByPath.TryGetValue(normalizedPath, out var song) && File.Exists(song.FilePath))
                    return song;

                // Handles files moved elsewhere. For example, stored "D:\old\x.mp3" matches
                // catalog "E:\new\x.mp3" when that is the only existing file named x.mp3.
                string fileName = Path.GetFileName(storedPath);
                if (fileName.Length > 0 &&
                    _catalogByFileName.TryGetValue(fileName, out var filesWithName))
                {
                    // Taking two is enough to tell one match from several.
                    var filenameMatches = filesWithName.Where(item => File.Exists(item.FilePath)).Take(2).ToArray();
                    if (filenameMatches.Length == 1)
                        return filenameMatches[0];
                }
            }

            string title = NormalizeSongText(entry.SongTitle);
            string artist = NormalizeSongText(entry.SongArtist);
            var titleArtistMatches = FindPlayableMatches(title, artist);

            // The swapped order is tried only when the straight order finds no playable song.
            if (titleArtistMatches.Length == 0)
                titleArtistMatches = FindPlayableMatches(artist, title);

            if (titleArtistMatches.Length == 1)
                return titleArtistMatches[0];

            if (titleArtistMatches.Length > 1)
            {
                // Several playable copies are accepted when all share one non-empty normalized
                // disc id. For example, three copies all marked "X1" return the first; if one is
                // marked "X2", the match is ambiguous.
                var discIds = titleArtistMatches.Select(song => NormalizeSongText(song.DiscId))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                if (discIds.Length == 1 && discIds[0].Length > 0)
                    return titleArtistMatches[0];
            }

            // The title-only lookup runs only when the normalized artist is empty, and it too
            // needs exactly one existing file.
            if (artist.Length == 0 && _catalogByTitle.TryGetValue(title, out var titleOnlyMatches))
            {
                var matches = titleOnlyMatches.Where(song => File.Exists(song.FilePath)).Take(2).ToArray();
                if (matches.Length == 1)
                    return matches[0];
            }

            return null;
        }

        /// <summary>
        /// Every playable song, so ResolveCatalogSong checks the disc id of each copy.
        /// </summary>
        private Song[] FindPlayableMatches(string title, string artist)
        {
            if (!_catalogByTitleArtist.TryGetValue((title, artist), out var matchingSongs))
                return Array.Empty<Song>();
            return matchingSongs.Where(song => File.Exists(song.FilePath)).ToArray();
        }

        private static string NormalizeSongText(string value)
        {
            // Keeps only letters and digits, uppercased invariantly, so "It's late!" becomes
            // "ITSLATE". Null becomes the empty string.
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>
        /// Bundles the five indexes returned from the background build, so they can be assigned
        /// together on the UI thread.
        /// </summary>
        private sealed record HistoryCatalogIndexes(
            IReadOnlyDictionary<string, string> DiscIdsByPath,
            IReadOnlyDictionary<string, Song> ByPath,
            IReadOnlyDictionary<string, Song[]> ByFileName,
            IReadOnlyDictionary<(string Title, string Artist), Song[]> ByTitleArtist,
            IReadOnlyDictionary<string, Song[]> ByTitle);
    }
}
