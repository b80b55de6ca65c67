/*
 * The playlist pane beside the video: a kind selector (music / video), the saved-playlist selector,
 * the list of the current playlist's entries and the repeat mode. It keeps no playlist state of its
 * own: it shows the ViewModel's Entries and reports what the user asks for through events, which
 * MainWindow handles. All play requests go through the pane's PlayRequested: a double click or
 * Enter calls ViewModel.RequestPlay, and the pane forwards every PlayRequested of the ViewModel
 * (including those raised when the model advances to another entry), so MainWindow subscribes to
 * the pane's event only. The Set... methods change a selector from code without raising its event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MpcNe.Configuration;
using MpcNe.Playlist;

namespace MpcNe.Controls;

public partial class PlaylistPaneControl : UserControl
{
    private PlaylistViewModel? _viewModel;
    /// <summary>Set while code changes a selector, so its SelectionChanged is not taken for a user choice.</summary>
    private bool _isUpdatingFromCode;

    public PlaylistPaneControl()
    {
        InitializeComponent();
    }

    /// <summary>An entry is to be played (double click, Enter, the Play menu, or the model's own request).</summary>
    public event EventHandler<PlaylistEntry>? PlayRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? ClearRequested;
    /// <summary>The user asks to rename the selected saved playlist; the argument is its current name.</summary>
    public event EventHandler<string>? RenameRequested;
    /// <summary>Files or folders dropped on the pane, as the drop delivered them.</summary>
    public event EventHandler<string[]>? FilesDropped;
    /// <summary>A supported http(s) URL dropped on the pane (for example from a browser's address bar).</summary>
    public event EventHandler<string>? UrlsDropped;
    /// <summary>The user picked a saved playlist; the argument is its name.</summary>
    public event EventHandler<string>? SavedPlaylistSelected;
    /// <summary>The user picked the other playlist kind.</summary>
    public event EventHandler<PlaylistKind>? KindChanged;
    /// <summary>The user picked another repeat mode.</summary>
    public event EventHandler<PlaylistRepeatMode>? RepeatModeChanged;

    /// <summary>The playlist shown; setting it rebinds the list and the forwarding of its play requests.</summary>
    public PlaylistViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            if (ReferenceEquals(_viewModel, value))
            {
                return;
            }
            if (_viewModel is not null)
            {
                _viewModel.PlayRequested -= OnViewModelPlayRequested;
            }
            _viewModel = value;
            EntryList.ItemsSource = value?.Entries;
            if (value is not null)
            {
                value.PlayRequested += OnViewModelPlayRequested;
            }
        }
    }

    /// <summary>The name of the saved playlist selected in the selector, or null.</summary>
    public string? SelectedSavedPlaylist => SavedPlaylistCombo.SelectedItem as string;

    /// <summary>The repeat mode selected; setting it from code does not raise RepeatModeChanged.</summary>
    public PlaylistRepeatMode RepeatMode
    {
        get => RepeatCombo.SelectedItem is ComboBoxItem { Tag: PlaylistRepeatMode mode } ? mode : PlaylistRepeatMode.Off;
        set => SelectTaggedItem(RepeatCombo, value);
    }

    /// <summary>Fills the saved-playlist selector with <paramref name="names"/> and selects <paramref name="selectedName"/> (null: none).</summary>
    public void SetSavedPlaylists(IEnumerable<string> names, string? selectedName)
    {
        _isUpdatingFromCode = true;
        try
        {
            SavedPlaylistCombo.Items.Clear();
            foreach (var name in names)
            {
                SavedPlaylistCombo.Items.Add(name);
            }
        }
        finally
        {
            _isUpdatingFromCode = false;
        }
        SetSelectedSavedPlaylist(selectedName);
    }

    /// <summary>Selects the saved playlist named <paramref name="name"/> (case-insensitive); null or an unknown name clears the selection.</summary>
    public void SetSelectedSavedPlaylist(string? name)
    {
        _isUpdatingFromCode = true;
        try
        {
            SavedPlaylistCombo.SelectedItem = name is null
                ? null
                : SavedPlaylistCombo.Items.OfType<string>()
                    .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _isUpdatingFromCode = false;
        }
        RenameButton.IsEnabled = SavedPlaylistCombo.SelectedItem is not null;
    }

    public void SetSelectedKind(PlaylistKind kind) => SelectTaggedItem(KindCombo, kind);

    /// <summary>Selects the first entry and gives it keyboard focus, so arrow keys and Enter work on the list at once.</summary>
    public void FocusFirstEntry()
    {
        if (EntryList.Items.Count == 0)
        {
            return;
        }
        EntryList.SelectedIndex = 0;
        EntryList.ScrollIntoView(EntryList.Items[0]);
        // The item containers of a list that was just filled exist only after the next layout pass.
        Dispatcher.BeginInvoke(() =>
        {
            if (EntryList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
            {
                item.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    private void SelectTaggedItem(ComboBox combo, object tag)
    {
        _isUpdatingFromCode = true;
        try
        {
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tag));
        }
        finally
        {
            _isUpdatingFromCode = false;
        }
    }

    private void OnViewModelPlayRequested(object? sender, PlaylistEntry entry) => PlayRequested?.Invoke(this, entry);

    private void RequestPlay(PlaylistEntry? entry)
    {
        if (entry is not null)
        {
            _viewModel?.RequestPlay(entry);
        }
    }

    private void OnEntryListMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double click on an entry plays; one on the scroll bar or the empty area does not.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(EntryList, source) is ListBoxItem { DataContext: PlaylistEntry entry })
        {
            e.Handled = true;
            RequestPlay(entry);
        }
    }

    private void OnEntryListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && EntryList.SelectedItem is PlaylistEntry entry)
        {
            e.Handled = true;
            RequestPlay(entry);
        }
    }

    private void OnPlayMenuClick(object sender, RoutedEventArgs e) => RequestPlay(EntryList.SelectedItem as PlaylistEntry);

    private void OnStopMenuClick(object sender, RoutedEventArgs e) => StopRequested?.Invoke(this, EventArgs.Empty);

    private void OnClearClick(object sender, RoutedEventArgs e) => ClearRequested?.Invoke(this, EventArgs.Empty);

    private void OnRenameClick(object sender, RoutedEventArgs e)
    {
        if (SelectedSavedPlaylist is { } name)
        {
            RenameRequested?.Invoke(this, name);
        }
    }

    private void OnSavedPlaylistSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenameButton.IsEnabled = SavedPlaylistCombo.SelectedItem is not null;
        if (!_isUpdatingFromCode && SelectedSavedPlaylist is { } name)
        {
            SavedPlaylistSelected?.Invoke(this, name);
        }
    }

    private void OnKindSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isUpdatingFromCode && KindCombo.SelectedItem is ComboBoxItem { Tag: PlaylistKind kind })
        {
            KindChanged?.Invoke(this, kind);
        }
    }

    private void OnRepeatSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isUpdatingFromCode && RepeatCombo.SelectedItem is ComboBoxItem { Tag: PlaylistRepeatMode mode })
        {
            RepeatModeChanged?.Invoke(this, mode);
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || TryGetSupportedUrl(e) is not null
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
        {
            e.Handled = true;
            FilesDropped?.Invoke(this, paths);
            return;
        }
        if (TryGetSupportedUrl(e) is { } url)
        {
            e.Handled = true;
            UrlsDropped?.Invoke(this, url);
        }
    }

    private static string? TryGetSupportedUrl(DragEventArgs e) =>
        DropUrlReader.TryGetUrl(e) is { } url && SupportedUrlHosts.IsSupported(url) ? url : null;
}
