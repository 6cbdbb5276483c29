/*
 * Runs the main window's quick sound-effect buttons, the stage ticker of upcoming singers and the
 * singer list's numbering and move buttons. Each button's sound path and custom name sit in two
 * parallel arrays, indexed by the number in the button's Tag. LoadQuickEffects fills those arrays
 * from two JSON files. The rename dialog, the full editor and the right-click picker each change
 * the arrays and then call UpdateQuickEffectButton and SaveQuickEffects. A null name means the
 * button shows a default label or the sound's file name. The ticker reads singer names from the
 * list items' Tag values and picks its starting point from the playing, anchor or selected singer.
 */
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.Dsp;
using NAudio.Wave;
using SoundTouch;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ListBox = System.Windows.Controls.ListBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Microsoft.Win32;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using NAudio.CoreAudioApi;

namespace TordaLio;

public partial class MainWindow
{
  private void LoadQuickEffects()
  {
    try
    {
      // A saved path is taken only if the file still exists. A missing or blank entry leaves that
      // slot's current value in place, and entries beyond the array length are ignored.
      if (File.Exists(QuickEffectsStorageFile))
      {
        var savedEffects = JsonSerializer.Deserialize<string[]>(File.ReadAllText(QuickEffectsStorageFile));
        if (savedEffects is not null)
        {
          for (var i = 0; i < Math.Min(savedEffects.Length, _quickEffectPaths.Length); i++)
          {
            if (!string.IsNullOrWhiteSpace(savedEffects[i]) && File.Exists(savedEffects[i]))
            {
              _quickEffectPaths[i] = savedEffects[i];
            }
          }
        }
      }

      if (File.Exists(QuickEffectNamesStorageFile))
      {
        var savedNames = JsonSerializer.Deserialize<string[]>(File.ReadAllText(QuickEffectNamesStorageFile));
        if (savedNames is not null)
        {
          for (var i = 0; i < Math.Min(savedNames.Length, _quickEffectNames.Length); i++)
          {
            // Blank names become null so the button falls back to its default label. Other names
            // are trimmed.
            _quickEffectNames[i] = string.IsNullOrWhiteSpace(savedNames[i]) ? null! : savedNames[i].Trim();
          }
        }
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
      // Any read or parse failure stops loading at that point, but the loop below still refreshes
      // every button from whatever values the arrays hold.
      QuickEffectStatusText.Text = "Could not load saved sound buttons";
    }

    for (var i = 0; i < _quickEffectButtons.Length; i++)
    {
      UpdateQuickEffectButton(i);
    }
  }

  private void UpdateQuickEffectButton(int index)
  {
    var path = _quickEffectPaths[index];
    var name = _quickEffectNames[index];
    // Without a custom name, the label depends on the path. It is the default label when no path
    // is set or when the path matches the bundled file for that slot (case-insensitive). Otherwise
    // it is the file name without extension, so "C:\fx\airhorn.mp3" shows as "airhorn".
    if (string.IsNullOrWhiteSpace(name))
    {
      var defaultPath = index < DefaultQuickEffectFiles.Length && string.Equals(path, GetBundledQuickEffectPath(index), StringComparison.OrdinalIgnoreCase);
      name = string.IsNullOrWhiteSpace(path) || defaultPath ? DefaultQuickEffectLabels[index] : Path.GetFileNameWithoutExtension(path);
    }
    _quickEffectButtons[index].Content = name;
    // The tooltip has three states: nothing assigned, playable file, or missing file. The last one
    // tells the operator to right-click for a replacement.
    _quickEffectButtons[index].ToolTip = string.IsNullOrWhiteSpace(path)
        ? "No sound assigned. Right-click to change effect. Double-click to rename."
        : File.Exists(path)
            ? $"Play {Path.GetFileName(path)}\nRight-click to change effect. Double-click to rename."
            : $"Sound file not found: {path}\nRight-click to choose a replacement. Double-click to rename.";
  }

  private void QuickEffect_DoubleClick(object sender, MouseButtonEventArgs e)
  {
    // The button's Tag must hold its slot index as text; any other sender or Tag is ignored.
    if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var index)) return;
    e.Handled = true;

    // Starts from the custom name, or from the default label when none is set.
    var editor = new TextBox
    {
      Text = _quickEffectNames[index] ?? DefaultQuickEffectLabels[index],
      MinWidth = 280,
      FontSize = 16,
      Padding = new Thickness(7),
      Margin = new Thickness(0, 8, 0, 14),
      VerticalContentAlignment = VerticalAlignment.Center
    };
    var dialog = new Window
    {
      Title = "Change Effect Button Name",
      Owner = this,
      Width = 370,
      SizeToContent = SizeToContent.Height,
      ResizeMode = ResizeMode.NoResize,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = Brushes.White,
      Content = new StackPanel
      {
        Margin = new Thickness(16),
        Children =
        {
          new TextBlock { Text = "Type the new button name, then press Enter to save.", TextWrapping = TextWrapping.Wrap },
          editor,
          new Button { Content = "SAVE NAME", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true }
        }
      }
    };

    ((Button)((StackPanel)dialog.Content).Children[2]).Click += (_, _) =>
    {
      // Setting DialogResult closes the modal dialog and makes ShowDialog return true. Closing the
      // window any other way returns without saving.
      dialog.DialogResult = true;
    };
    editor.KeyDown += (_, keyEvent) =>
    {
      // Enter also saves. Marking the key as handled keeps it from acting further.
      if (keyEvent.Key != Key.Enter) return;
      keyEvent.Handled = true;
      dialog.DialogResult = true;
    };
    // Focus and select-all run after load so the operator can type a new name straight away.
    dialog.Loaded += (_, _) =>
    {
      editor.Focus();
      editor.SelectAll();
    };
    if (dialog.ShowDialog() != true) return;

    var name = editor.Text.Trim();
    // An empty name, or one equal to the default label in any case, is stored as null so the
    // button tracks the default instead of a fixed copy.
    _quickEffectNames[index] = name.Length == 0 || name.Equals(DefaultQuickEffectLabels[index], StringComparison.OrdinalIgnoreCase) ? null! : name;
    UpdateQuickEffectButton(index);
    SaveQuickEffects();
    QuickEffectStatusText.Text = $"Saved button name: {_quickEffectButtons[index].Content}";
  }

  /// <summary>
  /// Opens a modal editor covering every slot at once. All changes go into cloned arrays, so Cancel
  /// or closing the window leaves the live arrays and saved files untouched.
  /// </summary>
  private void QuickEffectsEditor_Click(object sender, RoutedEventArgs e)
  {
    var editedNames = (string[])_quickEffectNames.Clone();
    var editedPaths = (string[])_quickEffectPaths.Clone();
    var nameBoxes = new TextBox[editedNames.Length];
    var pathLabels = new TextBlock[editedPaths.Length];
    var dialog = new Window
    {
      Title = "Edit Quick Effects",
      Owner = this,
      Width = 850,
      Height = 650,
      MinWidth = 700,
      MinHeight = 500,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = Brushes.White
    };

    var root = new DockPanel { Margin = new Thickness(14) };
    var header = new TextBlock
    {
      Text = "Change each button's name and choose its downloaded sound file. Press Save when you're finished.",
      TextWrapping = TextWrapping.Wrap,
      FontSize = 14,
      Margin = new Thickness(0, 0, 0, 10)
    };
    DockPanel.SetDock(header, Dock.Top);
    root.Children.Add(header);

    var buttonBar = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right,
      Margin = new Thickness(0, 10, 0, 0)
    };
    var save = new Button { Content = "SAVE", MinWidth = 95, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, Padding = new Thickness(12, 7, 12, 7) };
    var cancel = new Button { Content = "CANCEL", MinWidth = 85, IsCancel = true, Padding = new Thickness(12, 7, 12, 7) };
    buttonBar.Children.Add(save);
    buttonBar.Children.Add(cancel);
    DockPanel.SetDock(buttonBar, Dock.Bottom);
    root.Children.Add(buttonBar);

    var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    var rows = new StackPanel();
    // Builds one row per slot: a caption, a name box, the current path (trimmed with an ellipsis,
    // full path in the tooltip) and a file chooser.
    for (var i = 0; i < editedNames.Length; i++)
    {
      var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
      row.Children.Add(new TextBlock { Text = $"BUTTON {i + 1}", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold });

      var nameBox = new TextBox { Text = editedNames[i] ?? DefaultQuickEffectLabels[i], Margin = new Thickness(3), Padding = new Thickness(5), VerticalContentAlignment = VerticalAlignment.Center };
      Grid.SetColumn(nameBox, 1);
      row.Children.Add(nameBox);
      nameBoxes[i] = nameBox;

      var soundLabel = new TextBlock
      {
        Text = string.IsNullOrWhiteSpace(editedPaths[i]) ? "No sound selected" : editedPaths[i],
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(8, 0, 8, 0),
        ToolTip = editedPaths[i]
      };
      Grid.SetColumn(soundLabel, 2);
      row.Children.Add(soundLabel);
      pathLabels[i] = soundLabel;

      // The slot index is stored in Tag because every iteration's closure shares the same loop
      // variable i. Reading i inside the handler would give its final value, not this row's.
      var chooseButton = new Button { Content = "CHOOSE FILE", Margin = new Thickness(3), Padding = new Thickness(6, 4, 6, 4), Tag = i };
      chooseButton.Click += (_, _) =>
      {
        var picker = new OpenFileDialog
        {
          Title = "Open an effect sound file",
          Filter = "Sound effects (*.wav;*.mp3;*.wma;*.m4a;*.aac)|*.wav;*.mp3;*.wma;*.m4a;*.aac|All files (*.*)|*.*",
          CheckFileExists = true
        };
        // The picker is owned by the editor dialog. A chosen file updates only the edited copy and
        // this row's label until Save is pressed.
        if (picker.ShowDialog(dialog) != true) return;
        var effectIndex = (int)chooseButton.Tag;
        editedPaths[effectIndex] = picker.FileName;
        pathLabels[effectIndex].Text = picker.FileName;
        pathLabels[effectIndex].ToolTip = picker.FileName;
      };
      Grid.SetColumn(chooseButton, 3);
      row.Children.Add(chooseButton);
      rows.Children.Add(row);
    }
    scroller.Content = rows;
    root.Children.Add(scroller);
    dialog.Content = root;

    save.Click += (_, _) =>
    {
      dialog.DialogResult = true;
    };
    if (dialog.ShowDialog() != true) return;

    // On Save, names go through the same rule as the rename dialog (empty or default label becomes
    // null). Then names and paths are copied into the live arrays and each button is refreshed
    // before a single save.
    for (var i = 0; i < editedNames.Length; i++)
    {
      var name = nameBoxes[i].Text.Trim();
      editedNames[i] = name.Length == 0 || name.Equals(DefaultQuickEffectLabels[i], StringComparison.OrdinalIgnoreCase) ? null! : name;
      _quickEffectNames[i] = editedNames[i];
      _quickEffectPaths[i] = editedPaths[i];
      UpdateQuickEffectButton(i);
    }
    SaveQuickEffects();
    QuickEffectStatusText.Text = "Quick Effects saved";
    dialog.Close();
  }

  /// <summary>
  /// Right-clicking a quick-effect button opens the file picker instead of a context menu. Marking
  /// the event handled suppresses the menu.
  /// </summary>
  private void QuickEffectContextMenuOpening(object sender, ContextMenuEventArgs e)
  {
    if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var index))
      return;

    e.Handled = true;
    OpenQuickEffectFilePicker(index);
  }

  private void OpenQuickEffectFilePicker(int index)
  {
    var dialog = new OpenFileDialog
    {
      Title = "Open an effect sound file",
      Filter = "Sound effects (*.wav;*.mp3;*.wma;*.m4a;*.aac)|*.wav;*.mp3;*.wma;*.m4a;*.aac|All files (*.*)|*.*",
      CheckFileExists = true,
      Multiselect = false
    };

    if (dialog.ShowDialog(this) != true)
      return;

    // Only the path changes; a custom name stays. Without a custom name, the label switches to the
    // new file's name.
    _quickEffectPaths[index] = dialog.FileName;
    UpdateQuickEffectButton(index);
    SaveQuickEffects();
    QuickEffectStatusText.Text = $"Effect saved: {Path.GetFileName(dialog.FileName)} • left-click to play";
  }

  /// <summary>
  /// Left-click plays the slot's sound. An empty slot only clears the status text, and a missing
  /// file tells the operator how to replace it.
  /// </summary>
  private void QuickEffect_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var index))
      return;

    var path = _quickEffectPaths[index];
    if (string.IsNullOrWhiteSpace(path))
    {
      QuickEffectStatusText.Text = string.Empty;
      return;
    }

    if (!File.Exists(path))
    {
      QuickEffectStatusText.Text = "Sound file not found. Right-click to choose a replacement.";
      return;
    }

    try
    {
      // Filler music is paused before the effect. Stop and Close release any previously opened
      // effect before the new file is opened on the same player.
      PauseFillerForProgramAudio();
      _quickEffectPlayer.Stop();
      _quickEffectPlayer.Close();
      _quickEffectPlayer.Open(new Uri(path));
      QuickEffectStatusText.Text = $"Playing {Path.GetFileNameWithoutExtension(path)}";
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException or InvalidOperationException)
    {
      // If opening fails, filler music is resumed so it is not left paused with nothing playing.
      ResumeFillerMusicIfIdle();
      QuickEffectStatusText.Text = "That sound could not be played";
    }
  }

  /// <summary>
  /// Writes paths and names as two JSON string arrays, in the shape LoadQuickEffects reads. Null
  /// entries are written as JSON null and read back as empty slots. Failures are reported in a
  /// warning box rather than thrown.
  /// </summary>
  private void SaveQuickEffects()
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(QuickEffectsStorageFile)!);
      File.WriteAllText(QuickEffectsStorageFile, JsonSerializer.Serialize(_quickEffectPaths));
      File.WriteAllText(QuickEffectNamesStorageFile, JsonSerializer.Serialize(_quickEffectNames));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      SilentMessageBox.Show($"The quick sound buttons could not be saved.\n\n{ex.Message}", "Quick Effects",
          MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>
  /// The idle timer is stopped while the screensaver is shown so it does not fire again. It is
  /// restarted only when the screensaver window closes.
  /// </summary>
  private void ShowPromotionalScreensaver()
  {
    _idleTimer.Stop();
    var screensaver = new PromoScreensaverWindow { Owner = this };
    screensaver.Closed += (_, __) => ResetIdleTimer();
    screensaver.Show();
  }

  private void SingerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // While singers are being reordered, the handler does nothing, so selection changes caused by
    // the move are ignored.
    if (_isReorderingSingers) return;
    UpdateSingerListPresentation();
    if (SingerList.SelectedItem is ListBoxItem item)
    {
      var singer = item.Tag as string;
      if (singer is not null && !string.IsNullOrWhiteSpace(singer))
      {
        _selectedSinger = singer;
        UpdateSingerDisplay();
        // The ticker is refreshed here only when no one is playing, because a playing singer takes
        // priority as the ticker's starting point.
        if (_nextSingerTickerEnabled && _currentlyPlayingSinger is null) RefreshNextSingerTicker();
      }
    }
  }

  private void LoadNextSingerTickerCount()
  {
    try
    {
      // A stored count outside 1 to 4 is clamped, so "7" becomes 4. An unreadable or unparsable
      // file keeps the current count.
      if (File.Exists(NextSingerTickerCountFile) && int.TryParse(File.ReadAllText(NextSingerTickerCountFile), out var count))
        _nextSingerTickerCount = Math.Clamp(count, 1, 4);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

    // The combo is expected to list counts 1 to 4 in order, so a count of 3 selects index 2.
    NextSingerCountCombo.SelectedIndex = _nextSingerTickerCount - 1;
    UpdateNextSingerTickerButtonText();
  }

  private void NextSingerCountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // Selections made before the window is loaded are ignored, so setting the index in
    // LoadNextSingerTickerCount then does not rewrite the file or turn the ticker on. The count
    // comes from the item's Tag.
    if (!IsLoaded || NextSingerCountCombo.SelectedItem is not ComboBoxItem item ||
        !int.TryParse(item.Tag?.ToString(), out var count)) return;

    _nextSingerTickerCount = Math.Clamp(count, 1, 4);
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(NextSingerTickerCountFile)!);
      File.WriteAllText(NextSingerTickerCountFile, _nextSingerTickerCount.ToString());
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

    // Picking a count also turns the ticker on and refreshes it right away.
    _nextSingerTickerEnabled = true;
    UpdateNextSingerTickerButtonText();
    RefreshNextSingerTicker();
  }

  private void NextSingerTickerButton_Click(object sender, RoutedEventArgs e)
  {
    // Toggles the ticker; hiding it on the stage window is skipped when no stage window exists.
    _nextSingerTickerEnabled = !_nextSingerTickerEnabled;
    UpdateNextSingerTickerButtonText();
    if (_nextSingerTickerEnabled) RefreshNextSingerTicker();
    else _stageWindow?.HideNextSingerTicker();
  }

  private void UpdateNextSingerTickerButtonText() =>
      NextSingerTickerButton.Content = _nextSingerTickerEnabled ? "HIDE TICKER" : "SHOW TICKER";

  private void RefreshNextSingerTicker(bool rotationChangedOnly = false)
  {
    // Nothing is done while the ticker is off or the stage window is missing or hidden.
    if (!_nextSingerTickerEnabled || _stageWindow is not { IsVisible: true }) return;

    // Detect an actual change of the rotation, not every repeated refresh.
    var rotationSnapshot = JsonSerializer.Serialize(new
    {
      Names = SingerList.Items.OfType<ListBoxItem>().Select(item => item.Tag as string).ToArray(),
      Current = _currentlyPlayingSinger ?? _tickerAnchorSinger ?? _selectedSinger,
      Completed = _tickerLastCompletedSinger,
      Count = _nextSingerTickerCount
    });
    // Callers passing rotationChangedOnly skip the redraw when the names, starting singer, last
    // completed singer and count all match the previous snapshot. A full refresh always redraws
    // and stores its snapshot.
    if (rotationChangedOnly && rotationSnapshot == _lastTickerRotationSnapshot)
      return;
    _lastTickerRotationSnapshot = rotationSnapshot;

    var allSingers = SingerList.Items.OfType<ListBoxItem>().Select(item => item.Tag as string)
        .Where(singer => singer is not null && !string.IsNullOrWhiteSpace(singer)).Select(singer => singer!).ToList();
    // Items without a usable Tag name are dropped. An empty rotation hides the ticker.
    if (allSingers.Count == 0) { _stageWindow.HideNextSingerTicker(); return; }

    // Playback owns the cursor during songs.
    var cursor = _currentlyPlayingSinger ?? _tickerAnchorSinger ?? _selectedSinger;
    // The last completed singer is passed only when no one is playing. During a song, the playing
    // singer alone sets the lineup's starting point.
    var nextSingers = TickerLineup.Upcoming(allSingers, cursor,
        _currentlyPlayingSinger is null ? _tickerLastCompletedSinger : null,
        _nextSingerTickerCount);
    if (nextSingers.Count == 0) { _stageWindow.HideNextSingerTicker(); return; }

    // Each entry shows its 1-based position and the singer's first word, split on any whitespace,
    // so "Ana Maria Lopez" in second place reads "2 - Ana". Entries are separated by three em
    // spaces.
    var names = string.Join("\u2003\u2003\u2003", nextSingers.Select((name, index) =>
        $"{index + 1} - {name.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()}"));
    _stageWindow.ShowNextSingerTicker($"SINGERS ON DECK:\u2003\u2003\u2003{names}");
  }

  private void UpdateSingerListPresentation()
  {
    for (var i = 0; i < SingerList.Items.Count; i++)
    {
      if (SingerList.Items[i] is not ListBoxItem listBoxItem) continue;
      var singerName = listBoxItem.Tag as string;
      if (singerName is null) continue;

      // Items are renumbered from their current position, so the labels stay correct after any
      // insert, removal or reorder.
      listBoxItem.Content = $"{i + 1}. {singerName}";
      // The currently playing singer is outlined with a 2-pixel red border (case-insensitive name
      // match). Other items have their local border values cleared so the list style applies
      // again.
      if (string.Equals(singerName, _currentlyPlayingSinger, StringComparison.OrdinalIgnoreCase))
      {
        listBoxItem.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 48, 64));
        listBoxItem.BorderThickness = new Thickness(2);
      }
      else
      {
        listBoxItem.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        listBoxItem.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
      }
    }

    // Skipped while the button field is still null. Up is enabled only below the first item, and
    // Down only when a non-last item is selected. With no selection (index -1), both are disabled.
    if (MoveSingerUpButton is not null)
    {
      MoveSingerUpButton.IsEnabled = SingerList.SelectedIndex > 0;
      MoveSingerDownButton.IsEnabled = SingerList.SelectedIndex >= 0 &&
                SingerList.SelectedIndex < SingerList.Items.Count - 1;
    }
  }

  /// <summary>
  /// Passes an offset of -1, toward the top of the list.
  /// </summary>
  private void MoveSingerUp_Click(object sender, RoutedEventArgs e) =>
      MoveSelectedSinger(-1);

  /// <summary>
  /// Passes an offset of +1, toward the bottom of the list.
  /// </summary>
  private void MoveSingerDown_Click(object sender, RoutedEventArgs e) =>
      MoveSelectedSinger(1);
}
