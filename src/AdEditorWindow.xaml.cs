/*
 * Edits a fixed set of twenty advertisement photo slots. AdvertisementSlot holds each slot's photo
 * path, decoded preview, rotation flag, display seconds and hold state, and raises change
 * notifications so the wrap-panel template refreshes. AdEditorWindow builds its own slots 1 to 20
 * from the caller's list, handles clicks in the template, and raises HoldChanged whenever the held
 * slot changes or is released. Only slots 19 and 20 can be held, and at most one at a time. Save
 * copies every chosen photo into the storage folder under a new unique name and repoints each slot
 * to its copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace TordaLio;

public sealed class AdvertisementSlot : System.ComponentModel.INotifyPropertyChanged
{
    private bool _enabled;
    private string? _imagePath;
    private System.Windows.Media.Imaging.BitmapSource? _preview;
    private bool _isHeld;
    /// <summary>
    /// New slots show for 10 seconds unless a duration is passed in.
    /// </summary>
    private int _durationSeconds = 10;

    public AdvertisementSlot(int number, string? imagePath, bool enabled, int durationSeconds = 10)
    {
        Number = number;
        _enabled = enabled;
        // This goes through the clamping setter, and SetPhoto runs last so the preview is decoded
        // from a checked path.
        DurationSeconds = durationSeconds;
        SetPhoto(imagePath);
    }

    public int Number { get; }
    public string NumberLabel => $"PHOTO {Number}";

    public int DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // Values are kept within 3 to 10: 12 becomes 10, and pressing minus at 3 leaves 3 and
            // raises no notification.
            int clamped = Math.Clamp(value, 3, 10);
            if (_durationSeconds == clamped)
                return;

            _durationSeconds = clamped;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Hold-capable slots relabel the checkbox, and CanRotate disables it for them.
    /// </summary>
    public string RotationLabel => CanHold ? "SPECIAL EVENT PHOTO" : "SHOW IN ROTATION";
    public string SlotNotice => CanHold
        ? "SPECIAL EVENTS - HOLD ONLY (NOT IN ROTATION)"
        : string.Empty;
    public bool CanRotate => !CanHold;
    public bool CanHold => Number is >= 19 and <= 20;
    public Visibility HoldVisibility => CanHold ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// HasPhoto depends on the decoded preview, not the path: a file that exists but fails to
    /// decode keeps its path but reports no photo, so HOLD stays disabled.
    /// </summary>
    public bool HasPhoto => Preview != null;
    public bool IsHeld
    {
        get => _isHeld;
        set
        {
            if (_isHeld == value)
                return;

            _isHeld = value;
            OnPropertyChanged();
            // HoldLabel is derived from IsHeld, so the binding needs its own notification.
            OnPropertyChanged(nameof(HoldLabel));
        }
    }

    public string HoldLabel => IsHeld ? "UNHOLD" : "HOLD";

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
                return;

            _enabled = value;
            OnPropertyChanged();
        }
    }

    public string? ImagePath
    {
        get => _imagePath;
        private set
        {
            _imagePath = value;
            OnPropertyChanged();
            // PhotoLabel and EmptyText are computed from the path, so they are refreshed together
            // with it.
            OnPropertyChanged(nameof(PhotoLabel));
            OnPropertyChanged(nameof(EmptyText));
        }
    }

    public string PhotoLabel => string.IsNullOrWhiteSpace(ImagePath) ? "No photo selected" : Path.GetFileName(ImagePath);
    public string EmptyText => string.IsNullOrWhiteSpace(ImagePath) ? "CLICK BOX TO CHOOSE PHOTO" : string.Empty;

    public System.Windows.Media.Imaging.BitmapSource? Preview
    {
        get => _preview;
        private set
        {
            _preview = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(HasPhoto));
        }
    }

    public void SetPhoto(string? path)
    {
        // The path is kept only if it is non-blank and the file exists; otherwise both path and
        // preview are cleared.
        ImagePath = !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        if (ImagePath == null)
        {
            Preview = null;
            return;
        }

        try
        {
            Preview = AdvertisementImageLoader.LoadCentered(ImagePath, 480);
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException)
        {
            Preview = null;
        }
    }

    /// <summary>
    /// Clears only the photo; Enabled and IsHeld are left for the caller to reset.
    /// </summary>
    public void ClearPhoto()
    {
        ImagePath = null;
        Preview = null;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
}

public partial class AdEditorWindow : Window
{
    /// <summary>
    /// Destination folder that Save copies chosen photos into.
    /// </summary>
    private readonly string _storageFolder;

    public IReadOnlyList<AdvertisementSlot> Slots { get; }
    /// <summary>
    /// Carries the newly held slot, or null when the hold is released.
    /// </summary>
    public event Action<AdvertisementSlot?>? HoldChanged;

    public AdEditorWindow(System.Collections.Generic.IReadOnlyList<AdvertisementSlot> slots, string storageFolder, int? heldSlotNumber = null)
    {
        InitializeComponent();
        _storageFolder = storageFolder;
        // Always creates exactly twenty new slot objects, numbered 1 to 20, without changing the
        // caller's objects. A number missing from the input becomes an empty, unchecked, 10-second
        // slot. Duplicate numbers resolve to the first match.
        Slots = Enumerable.Range(1, 20)
            .Select(number =>
            {
                var existing = slots.FirstOrDefault(slot => slot.Number == number);
                return new AdvertisementSlot(number, existing?.ImagePath, existing?.Enabled ?? false, existing?.DurationSeconds ?? 10);
            })
            .ToArray();
        // A hold is restored only when the slot can hold, matches heldSlotNumber and has a decoded
        // photo; a null heldSlotNumber matches none.
        foreach (var slot in Slots)
            slot.IsHeld = slot.CanHold && slot.Number == heldSlotNumber && slot.HasPhoto;
        AdSlotsList.ItemsSource = Slots;
    }

    private void Slot_Click(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element. Clicks on any button, including the
        // CheckBox (a ButtonBase), must not also open the file dialog.
        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source != null;
             source = VisualTreeHelper.GetParent(source))
        {
            if (source is ButtonBase)
                return;
        }

        if (sender is Border { DataContext: AdvertisementSlot slot })
            ChoosePhoto(slot);
    }

    private void ChoosePhoto(AdvertisementSlot slot)
    {
        var dialog = new OpenFileDialog
        {
            Title = $"Choose photo for ad slot {slot.Number}",
            Filter = "Advertisement photos (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|JPEG images (*.jpg;*.jpeg)|*.jpg;*.jpeg|PNG images (*.png)|*.png",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // SetPhoto clears the slot again if the chosen file no longer exists.
            string selectedPath = Path.GetFullPath(dialog.FileName);
            slot.SetPhoto(selectedPath);
            // Choosing a photo checks the slot straight away.
            slot.Enabled = true;
            // A held slot that receives a new photo re-announces the hold so the listener can pick
            // up the new image.
            if (slot.IsHeld)
                HoldChanged?.Invoke(slot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            SilentMessageBox.Show(this, "That advertisement photo could not be added.\n\n" + ex.Message, "Advertisement Photos",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AdvertisementSlot slot } ||
            !slot.CanHold ||
            !slot.HasPhoto)
            return;

        bool wasHeld = slot.IsHeld;
        // Toggles the hold: if this slot was held, every slot becomes unheld; otherwise only this
        // slot is held. For example, with 19 held, clicking HOLD on 20 unholds 19 and raises the
        // event with slot 20.
        foreach (var item in Slots)
            item.IsHeld = !wasHeld && ReferenceEquals(item, slot);

        HoldChanged?.Invoke(wasHeld ? null : slot);
        // Marks the click as handled so it is not routed further up the tree.
        e.Handled = true;
    }

    private void ReleaseClearedHold()
    {
        // Acts only when a held slot has lost its photo; it then unholds every slot and announces
        // the release once.
        if (!Slots.Any(slot => slot.IsHeld && !slot.HasPhoto))
            return;

        foreach (var slot in Slots)
            slot.IsHeld = false;
        HoldChanged?.Invoke(null);
    }

    private void DecreaseSlotSeconds_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AdvertisementSlot slot })
            slot.DurationSeconds--;
    }

    private void IncreaseSlotSeconds_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: AdvertisementSlot slot })
            slot.DurationSeconds++;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Only slots that have a photo path become checked; all others are unchecked.
        foreach (var slot in Slots) slot.Enabled = !string.IsNullOrWhiteSpace(slot.ImagePath);
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var slot in Slots) slot.Enabled = false;
    }

    private void RemoveAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var slot in Slots)
        {
            slot.Enabled = false;
            slot.ClearPhoto();
        }

        ReleaseClearedHold();
    }

    private void DeleteChecked_Click(object sender, RoutedEventArgs e)
    {
        // Here "checked" means Enabled with a photo path; empty checked slots are skipped.
        var checkedSlots = Slots.Where(slot => slot.Enabled && !string.IsNullOrWhiteSpace(slot.ImagePath)).ToList();
        if (checkedSlots.Count == 0)
        {
            SilentMessageBox.Show(this, "Check SHOW IN ROTATION on the photos you want to delete.", "Delete Ad Photos",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string message = checkedSlots.Count == 1
            ? "Delete the photo in the checked slot?"
            : $"Delete the photos in these {checkedSlots.Count} checked slots?";

        if (SilentMessageBox.Show(this, message, "Delete Ad Photos",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        foreach (var slot in checkedSlots)
        {
            slot.Enabled = false;
            slot.ClearPhoto();
        }

        // Deleting a held slot's photo also releases the hold.
        ReleaseClearedHold();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_storageFolder);
            // Every slot with a path is copied on each save, so a photo already stored in the
            // folder gets another copy under a new name.
            foreach (var slot in Slots.Where(slot => !string.IsNullOrWhiteSpace(slot.ImagePath)))
            {
                string sourcePath = Path.GetFullPath(slot.ImagePath!);
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                // Slot 7 with "Photo.JPG" becomes "ad-slot-07-" plus 32 hex digits of a new GUID
                // plus ".jpg", so names are distinct and overwrite: false never collides in
                // practice.
                string destinationPath = Path.Combine(_storageFolder,
                    $"ad-slot-{slot.Number:00}-{Guid.NewGuid():N}{extension}");
                File.Copy(sourcePath, destinationPath, overwrite: false);
                // Repoints the slot at the copy, so the caller reads paths inside the storage
                // folder.
                slot.SetPhoto(destinationPath);
            }

            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A failure partway through leaves earlier slots already pointing at their copies and
            // keeps the dialog open.
            SilentMessageBox.Show(this, "The advertisement photos could not be saved.\n\n" + ex.Message, "Advertisement Photos",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
