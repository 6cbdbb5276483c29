/*
 * Dialog that asks for a singer and a key change for one song. The caller reads SelectedSinger and
 * SelectedKeyChange after ShowDialog returns true. A double-click on a singer confirms the choice,
 * and Cancel or Escape returns false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TordaLio;

/// <summary>
/// Dialog for selecting a singer when adding a song to the queue.
/// </summary>
public partial class AddSongWindow : Window
{
    private readonly Song _song;
    public string? SelectedSinger { get; private set; }
    public int SelectedKeyChange { get; private set; } = 0;
    public bool SelectedMultiplex { get; private set; }

    public AddSongWindow(Song song, List<string> singers)
    {
        InitializeComponent();
        _song = song;
        SongTitleText.Text = song.Title;
        SongArtistText.Text = song.Artist;
        SingerSelectionList.ItemsSource = singers;
        UpdateKeyDisplay();
    }

    private void KeyButton_Click(object sender, RoutedEventArgs e)
    {
        // The key comes from the button's Tag string, so a button whose Tag is not an integer is
        // ignored.
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int key))
        {
            SelectedKeyChange = key;
            UpdateKeyDisplay();
        }
    }

    private void UpdateKeyDisplay()
    {
        // Positive values get an explicit plus sign, and negative ones already carry a minus: 2
        // gives "KEY: +2", -2 gives "KEY: -2".
        if (SelectedKeyChange == 0)
            SelectedKeyText.Text = "KEY: NORMAL";
        else if (SelectedKeyChange > 0)
            SelectedKeyText.Text = $"KEY: +{SelectedKeyChange}";
        else
            SelectedKeyText.Text = $"KEY: {SelectedKeyChange}";
    }

    private void SingerSelectionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no singer selected, for example on empty list space, does nothing.
        if (SingerSelectionList.SelectedItem is string singer)
        {
            SelectedSinger = singer;
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
