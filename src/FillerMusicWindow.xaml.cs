/*
 * Lists the saved filler or Quick Play tracks. ADD MUSIC and REMOVE edit the list and save it to
 * the window's storage file; PLAY SELECTED and a double-click hand a track to the caller, and
 * START and STOP call the caller's deck controls. The volume row shows only when the caller passes
 * a Quick Play volume.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace TordaLio;

public partial class FillerMusicWindow : Window
{
    public static string FillerStorageFile => Path.Combine(IntegrationPaths.Root, "TordaLio", "filler-music.json");
    public static string QuickPlayStorageFile => Path.Combine(IntegrationPaths.Root, "TordaLio", "quick-play-music.json");

    private readonly string _storageFile;
    private readonly Func<LocalMusicTrack, bool> _playTrack;
    private readonly Action? _onReload;
    private readonly Func<bool>? _onStart;
    private readonly Action? _onStop;
    private readonly Action<double>? _volumeChanged;
    private readonly List<LocalMusicTrack> _tracks;

    public FillerMusicWindow(string title, string storageFile, Func<LocalMusicTrack, bool> playTrack,
        Action? onReload = null, Func<bool>? onStart = null, Action? onStop = null, bool musicEnabled = false,
        Action<double>? volumeChanged = null, double? quickVolumePercent = null)
    {
        InitializeComponent();
        Title = HeaderText.Text = title;
        _storageFile = storageFile;
        _playTrack = playTrack;
        _onReload = onReload;
        _onStart = onStart;
        _onStop = onStop;
        _tracks = LoadTracks(storageFile);
        TrackList.ItemsSource = _tracks;
        StartButton.Visibility = onStart is null ? Visibility.Collapsed : Visibility.Visible;
        if (quickVolumePercent is { } percent)
        {
            VolumeSlider.Value = percent;
            VolumePanel.Visibility = Visibility.Visible;
        }
        // Set after the slider so its first value is not reported back as a change.
        _volumeChanged = volumeChanged;
        SetMusicEnabled(musicEnabled);
    }

    /// <summary>
    /// A missing or unreadable list gives no tracks.
    /// </summary>
    public static List<LocalMusicTrack> LoadTracks(string storageFile)
    {
        try
        {
            return File.Exists(storageFile)
                ? JsonSerializer.Deserialize<List<LocalMusicTrack>>(File.ReadAllText(storageFile)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public static void SaveTracks(string storageFile, IEnumerable<LocalMusicTrack> tracks)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(storageFile)!);
        File.WriteAllText(storageFile + ".tmp", JsonSerializer.Serialize(tracks));
        File.Move(storageFile + ".tmp", storageFile, true);
    }

    /// <summary>
    /// "Artist - Title.mp3" gives that artist and title; any other name is the title alone.
    /// </summary>
    public static LocalMusicTrack TrackFromFile(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var parts = name.Split(" - ", 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? new LocalMusicTrack(path, parts[1], parts[0]) : new LocalMusicTrack(path, name, string.Empty);
    }

    public void SetStatus(string text) => StatusText.Text = text;

    public void SetMusicEnabled(bool enabled)
    {
        StartButton.IsEnabled = !enabled;
        StopButton.IsEnabled = enabled;
    }

    private void AddMusic_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = "Music files|*.mp3;*.wav;*.wma;*.m4a|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        _tracks.AddRange(dialog.FileNames
            .Where(path => !_tracks.Any(track => track.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            .Select(TrackFromFile));
        SaveAndRefresh();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        foreach (var track in TrackList.SelectedItems.OfType<LocalMusicTrack>().ToArray()) _tracks.Remove(track);
        SaveAndRefresh();
    }

    private void SaveAndRefresh()
    {
        try { SaveTracks(_storageFile, _tracks); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("The music list could not be saved: " + ex.Message); }
        TrackList.Items.Refresh();
        _onReload?.Invoke();
    }

    private void PlaySelected_Click(object sender, RoutedEventArgs e)
    {
        if (TrackList.SelectedItem is LocalMusicTrack track && _playTrack(track))
            SetStatus("Playing: " + track.Title);
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_onStart?.Invoke() == false) SetStatus("None of the saved tracks exists on this computer. Click ADD MUSIC to choose them.");
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _onStop?.Invoke();

    private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => _volumeChanged?.Invoke(e.NewValue / 100);
}
