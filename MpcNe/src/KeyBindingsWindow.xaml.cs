/*
 * Lets the user edit a local key binding and a global hotkey for each playback action. The window
 * builds one grid row per PlaybackAction. It copies the saved or default gestures into two working
 * dictionaries and keeps each row's text boxes in matching lookup tables. Key presses in a box and
 * the Default and Clear buttons change only these working copies. After each change a conflict
 * pass recolors duplicate gestures and disables OK. Only OK writes the copies back into
 * AppSettings and saves them; Cancel leaves the settings object untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;

namespace MpcNe;

public partial class KeyBindingsWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Working copies keyed by action, holding the gesture text or null when the action is unbound.
    /// Local and global are kept apart, so the same gesture may be both a local binding and a
    /// global hotkey.
    /// </summary>
    private readonly Dictionary<PlaybackAction, string?> _editingLocal = new();
    private readonly Dictionary<PlaybackAction, string?> _editingGlobal = new();
    /// <summary>
    /// These tables let Default, Clear and the conflict pass reach a row's boxes by action, without
    /// walking the visual tree.
    /// </summary>
    private readonly Dictionary<PlaybackAction, TextBox> _localCaptureBoxes = new();
    private readonly Dictionary<PlaybackAction, TextBox> _globalCaptureBoxes = new();

    private const double ActionLabelColumnWidth = 180;
    private const double GestureColumnWidth = 180;
    private const double RowVerticalMargin = 2;
    private const double InnerControlRightMargin = 8;
    private const double InnerButtonRightMargin = 4;

    public KeyBindingsWindow(AppSettings settings)
    {
        // InitializeComponent must run first: BuildHeader fills HeaderGrid, and Populate ends by
        // setting OkButton.IsEnabled.
        InitializeComponent();
        _settings = settings;
        BuildHeader();
        Populate();
    }

    /// <summary>
    /// Headers, row labels and gesture columns share the same column geometry so
    /// each text box lines up with its column header.
    /// </summary>
    private void BuildHeader()
    {
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.Children.Clear();
        AddRowColumnDefinitions(HeaderGrid);

        var localHeader = new TextBlock
        {
            Text = LocalizationService.L("Settings_KeyBindings_Header_Local"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
        };
        Grid.SetColumn(localHeader, 1);
        HeaderGrid.Children.Add(localHeader);

        var globalHeader = new TextBlock
        {
            Text = LocalizationService.L("Settings_KeyBindings_Header_Global"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
        };
        Grid.SetColumn(globalHeader, 2);
        HeaderGrid.Children.Add(globalHeader);
    }

    private void Populate()
    {
        // Everything is cleared first so that Populate can rebuild from _settings without stale
        // rows or dictionary entries.
        KeyBindingsPanel.Children.Clear();
        _editingLocal.Clear();
        _editingGlobal.Clear();
        _localCaptureBoxes.Clear();
        _globalCaptureBoxes.Clear();

        foreach (var action in Enum.GetValues<PlaybackAction>())
        {
            // A key that is present with a null value counts as saved, so an action cleared and
            // saved stays unbound instead of falling back to its default. The local default is
            // read with the indexer and no fallback, so every action needs a DefaultKeyBindings
            // entry; a missing global default just means null.
            var current = _settings.KeyBindings.TryGetValue(action, out var v)
                ? v
                : AppSettings.DefaultKeyBindings[action];
            _editingLocal[action] = current;

            var currentGlobal = _settings.GlobalHotkeys.TryGetValue(action, out var g)
                ? g
                : AppSettings.DefaultGlobalHotkeys.TryGetValue(action, out var gd) ? gd : null;
            _editingGlobal[action] = currentGlobal;

            // Both working entries are filled before BuildRow, because BuildCaptureBox reads them
            // for each box's initial text.
            KeyBindingsPanel.Children.Add(BuildRow(action));
        }

        // Saved settings may already contain duplicates, so conflicts are marked before the user
        // edits anything.
        RefreshConflictWarnings();
    }

    /// <summary>
    /// Fixed (non star-sized) widths so the grid header columns and label column
    /// match the actual widths of row columns regardless of container width.
    /// Widths sourced from the named “action/gesture” constant.
    /// </summary>
    private static void AddRowColumnDefinitions(Grid grid)
    {
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ActionLabelColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureColumnWidth) });
        // The two Auto columns hold the Default and Clear buttons; in HeaderGrid they stay empty,
        // so they never shift the fixed columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }

    private UIElement BuildRow(PlaybackAction action)
    {
        var grid = new Grid { Margin = new Thickness(0, RowVerticalMargin, 0, RowVerticalMargin) };
        AddRowColumnDefinitions(grid);

        var label = new TextBlock
        {
            Text = LocalizationService.L($"Action_{action}"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // Each box is registered under its action so that OnDefaultClick and OnClearClick can
        // rewrite its text.
        var localBox = BuildCaptureBox(action, isGlobal: false);
        Grid.SetColumn(localBox, 1);
        grid.Children.Add(localBox);
        _localCaptureBoxes[action] = localBox;

        var globalBox = BuildCaptureBox(action, isGlobal: true);
        Grid.SetColumn(globalBox, 2);
        grid.Children.Add(globalBox);
        _globalCaptureBoxes[action] = globalBox;

        var defaultBtn = MakeRowButton(LocalizationService.L("Settings_KeyBindings_Default"),
            action, OnDefaultClick, new Thickness(0, 0, InnerButtonRightMargin, 0));
        Grid.SetColumn(defaultBtn, 3);
        grid.Children.Add(defaultBtn);

        var clearBtn = MakeRowButton(LocalizationService.L("Settings_KeyBindings_Clear"),
            action, OnClearClick);
        Grid.SetColumn(clearBtn, 4);
        grid.Children.Add(clearBtn);

        return grid;
    }

    /// <summary>
    /// A ReadOnly, focusable TextBox that captures a key combination.
    /// </summary>
    private TextBox BuildCaptureBox(PlaybackAction action, bool isGlobal)
    {
        var current = isGlobal ? _editingGlobal[action] : _editingLocal[action];
        // The (action, isGlobal) tuple in Tag tells OnCaptureKeyDown which dictionary and entry
        // the box edits. IsReadOnly keeps typed characters out, so the text changes only through
        // code.
        var box = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            Text = current ?? string.Empty,
            Tag = (action, isGlobal),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
            ToolTip = LocalizationService.L("Settings_KeyBindings_Capture_Prompt"),
        };
        // Selecting all on focus highlights the current gesture as the one the next press
        // replaces.
        box.GotFocus += (_, _) => box.SelectAll();
        // PreviewKeyDown sees the key before the TextBox itself handles it.
        box.PreviewKeyDown += OnCaptureKeyDown;
        return box;
    }

    private static Button MakeRowButton(string content, PlaybackAction action,
        RoutedEventHandler onClick, Thickness margin = default)
    {
        // Tag carries the action so the shared click handlers know which row was clicked.
        var btn = new Button
        {
            Content = content,
            Tag = action,
            Margin = margin,
            Padding = new Thickness(8, 2, 8, 2),
        };
        btn.Click += onClick;
        return btn;
    }

    private void OnCaptureKeyDown(object sender, KeyEventArgs e)
    {
        // Only boxes built by BuildCaptureBox carry this tuple tag; key presses from anything else
        // are ignored.
        if (sender is not TextBox { Tag: (PlaybackAction action, bool isGlobal) })
        {
            return;
        }

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey: Alt+F
        // arrives as System with SystemKey F, and is formatted from the Alt modifier and F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Bare modifier presses aren't a gesture — wait for the actual key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        // Every other key, Tab included, becomes a gesture here and is marked handled, so it is
        // not passed on.
        var gesture = KeyBindingResolver.Format(Keyboard.Modifiers, key);
        e.Handled = true;
        // Only bindings of the same kind are searched, so a local gesture never clashes with a
        // global one.
        var editing = isGlobal ? _editingGlobal : _editingLocal;

        // Warn on a conflict rather than silently overriding another action's binding.
        var conflict = editing.FirstOrDefault(kv => kv.Key != action && kv.Value == gesture);
        // When no other action has this gesture, FirstOrDefault returns a default pair whose Value
        // is null, so this test is true only for a real match. The press is then rejected and the
        // box keeps its old text.
        if (conflict.Value == gesture)
        {
            var conflictName = LocalizationService.L($"Action_{conflict.Key}");
            MessageBox.Show(this,
                string.Format(LocalizationService.L("Settings_KeyBindings_Conflict_Message"), gesture, conflictName),
                LocalizationService.L("Settings_KeyBindings_Conflict_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ((TextBox)sender).Text = gesture;
        editing[action] = gesture;
        // Capture refuses duplicates, but Default can still bring one in, so the conflict pass
        // runs after every change.
        RefreshConflictWarnings();
    }

    private void OnDefaultClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PlaybackAction action })
        {
            return;
        }

        // Restores both columns of this row only. If another action already uses a restored
        // default, the duplicate stays in place and RefreshConflictWarnings shows it as a
        // conflict.
        var defaultLocal = AppSettings.DefaultKeyBindings[action];
        _editingLocal[action] = defaultLocal;
        _localCaptureBoxes[action].Text = defaultLocal;

        var defaultGlobal = AppSettings.DefaultGlobalHotkeys.TryGetValue(action, out var g) ? g : null;
        _editingGlobal[action] = defaultGlobal;
        _globalCaptureBoxes[action].Text = defaultGlobal ?? string.Empty;

        RefreshConflictWarnings();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PlaybackAction action })
        {
            return;
        }
        // Null, not an empty string, marks the action unbound; OnOkClick stores that null, so the
        // cleared state survives the next Populate.
        _editingLocal[action] = null;
        _localCaptureBoxes[action].Text = string.Empty;

        _editingGlobal[action] = null;
        _globalCaptureBoxes[action].Text = string.Empty;

        RefreshConflictWarnings();
    }

    /// <summary>
    /// Marks gesture text boxes whose gesture is bound to more than one action,
    /// and disables OK while any conflict exists.
    /// </summary>
    private void RefreshConflictWarnings()
    {
        var any = false;
        // The |= operator evaluates both calls, so the global boxes are recolored even when the
        // local pass has already found a conflict.
        any |= MarkConflicts(_editingLocal, _localCaptureBoxes);
        any |= MarkConflicts(_editingGlobal, _globalCaptureBoxes);
        OkButton.IsEnabled = !any;
    }

    /// <param name="editing">All actions' gestures to scan for duplicates</param>
    /// <param name="boxes">Text boxes colored to indicate conflicting gestures</param>
    /// <returns>Whether or not the current settings have any conflicts</returns>
    private static bool MarkConflicts(
        Dictionary<PlaybackAction, string?> editing,
        Dictionary<PlaybackAction, TextBox> boxes)
    {
        // Counts the non-empty gestures by exact string. For example, if the same gesture is bound
        // to two actions its count is 2, and both of their boxes turn red.
        var counts = editing.Where(kv => !string.IsNullOrEmpty(kv.Value))
                            .GroupBy(kv => kv.Value!)
                            .ToDictionary(g => g.Key, g => g.Count());

        var any = false;
        foreach (var (action, box) in boxes)
        {
            var gesture = editing[action];
            // A null gesture never conflicts, and neither does an empty one, since empty gestures
            // are not counted.
            var conflict = gesture is not null && counts.TryGetValue(gesture, out var c) && c >= 2;

            if (conflict)
            {
                any = true;
            }

            if (conflict)
            {
                box.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
            else
            {
                // ClearValue removes the local red brush, so the styled foreground applies again
                // instead of a fixed color.
                box.ClearValue(Control.ForegroundProperty);
            }
        }

        return any;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Overwrite current settings with what is presented.
        _settings.KeyBindings.Clear();

        // Local key bindings
        foreach (var (action, gesture) in _editingLocal)
        {
            // Null gestures are written as entries too, so an action the user cleared is saved as
            // unbound rather than missing.
            _settings.KeyBindings[action] = gesture;
        }

        _settings.GlobalHotkeys.Clear();
        foreach (var (action, gesture) in _editingGlobal)
        {
            _settings.GlobalHotkeys[action] = gesture;
        }

        // OK is disabled while any conflict is marked, so only conflict-free maps reach this save.
        // Setting DialogResult requires the window to have been opened with ShowDialog; otherwise
        // WPF throws InvalidOperationException.
        _settings.Save();
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // No edit has touched _settings yet, so closing here discards every change.
        DialogResult = false;
        Close();
    }
}
