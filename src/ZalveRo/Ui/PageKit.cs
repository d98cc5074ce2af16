/*
 * Builds the styled WPF pieces that pages are made of: header rows, cards, buttons, search boxes,
 * a read-only DataGrid with ready-made column kinds, and two radio-button switchers. Every visible
 * caption goes through L.T before display, and named styles are fetched from application
 * resources, so these methods work only once those resources are loaded. Grid and Actions hand the
 * clicked row's item back to the caller: Grid walks up from the double-clicked element to its
 * DataGridRow, and Actions binds each button's Tag to the row item. Pills and UnderlineTabs keep
 * their current key in Selected and report changes through a callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRo.Services;

namespace ZalveRo.Ui;

/// <summary>Kleine Fabrikmethoden für die UI-Bausteine.</summary>
public static class PageKit
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Style, so a wrong key surfaces at construction time instead of as a silently unstyled
    /// control.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>Titelzeile einer Seite: groß links, Aktionen rechts.</summary>
    public static Grid Header(string title, TextBlock subtitle, params UIElement[] right)
    {
        // Two columns: the star column takes all remaining width for the title block, and the auto
        // column sizes to the action buttons, pushing them to the right edge.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = L.T(title), FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text });
        // The caller's TextBlock is restyled in place rather than copied, so the caller keeps a
        // reference it can update later, for example to change the subtitle text.
        subtitle.FontSize = 15;
        subtitle.Foreground = NxColors.Muted;
        subtitle.Margin = new Thickness(0, 2, 0, 0);
        subtitle.TextWrapping = TextWrapping.Wrap;
        left.Children.Add(subtitle);
        grid.Children.Add(left);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in right)
        {
            // Only elements whose margin is still all zeros get the 8-pixel left gap; an element
            // the caller gave any margin keeps it unchanged.
            if (child is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(child);
        }
        System.Windows.Controls.Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>Weiße Karte mit Rahmen und Innenabstand.</summary>
    public static Border Card(UIElement content, Thickness? padding = null)
        => new Border
        {
            Background = Brushes.White,
            BorderBrush = NxColors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = padding ?? new Thickness(18, 16, 18, 16),
            Child = content
        };

    /// <summary>Titelzeile einer Karte mit optionalem Link rechts.</summary>
    public static DockPanel CardTitle(string title, string? link = null, Action? onLink = null)
    {
        // With LastChildFill the last child added takes the remaining space, so the link must be
        // docked right and added before the title.
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };
        if (link != null)
        {
            // A missing onLink becomes an empty action, so a link without a handler still renders
            // and does nothing when clicked.
            var b = LinkButton(link, onLink ?? (() => { }));
            DockPanel.SetDock(b, Dock.Right);
            dock.Children.Add(b);
        }
        dock.Children.Add(new TextBlock { Text = L.T(title), FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = NxColors.Text, VerticalAlignment = VerticalAlignment.Center });
        return dock;
    }

    /// <summary>Textlink ohne Rand/Fläche.</summary>
    public static Button LinkButton(string text, Action click)
    {
        var b = new Button
        {
            Content = L.T(text),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = NxColors.Primary,
            Padding = new Thickness(4, 2, 4, 2),
            MinHeight = 0
        };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Primary(string text, Action click)
    {
        var b = new Button { Content = L.T(text), Style = Style("NxPrimaryButton"), Padding = new Thickness(16, 8, 16, 8) };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Plain(string text, Action click)
    {
        var b = new Button { Content = L.T(text), Padding = new Thickness(14, 7, 14, 7) };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Danger(string text, Action click)
    {
        var b = new Button { Content = L.T(text), Style = Style("NxDangerButton"), Padding = new Thickness(14, 7, 14, 7) };
        b.Click += (_, _) => click();
        return b;
    }

    public static TextBox Search(string placeholder, Action changed, double width = 280)
    {
        var box = new TextBox { Style = Style("NxSearchBox"), Tag = L.T(placeholder), Width = width, MinHeight = 36 };
        box.TextChanged += (_, _) => changed();
        return box;
    }

    /// <summary>Pillen-Umschalter. Optionen: (Wert, Anzeigetext).</summary>
    public static Pills Pills(Action<string> onChanged, params (string Key, string Text)[] options)
        => new Pills(onChanged, options);

    /// <summary>Reiter mit Unterstrich.</summary>
    public static UnderlineTabs Tabs(Action<string> onChanged, params (string Key, string Text)[] options)
        => new UnderlineTabs(onChanged, options);

    /// <summary>Grid mit Virtualisierung und optionalem Doppelklick-Handler (liefert die Zeile).</summary>
    public static DataGrid Grid(Action<object>? onOpen = null)
    {
        // RowHeight NaN lets rows size to their content, while MinRowHeight keeps each row at
        // least 42 pixels, so two-line cells can grow taller.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            RowHeight = double.NaN,
            MinRowHeight = 42,
            BorderThickness = new Thickness(0)
        };
        VirtualizingPanel.SetIsVirtualizing(grid, true);
        if (onOpen is not null)
        {
            grid.MouseDoubleClick += (_, e) =>
            {
                // OriginalSource can be a non-DependencyObject such as a text run's host, and a
                // double click on the header or empty space finds no DataGridRow, so both cases
                // return without calling onOpen.
                if (e.OriginalSource is not DependencyObject source) return;
                var row = FindParent<DataGridRow>(source);
                if (row?.Item is { } item) onOpen(item);
            };
        }
        return grid;
    }

    public static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        // Starts with d itself, so an element that is already a T is returned unchanged. Visual
        // and Visual3D nodes use the visual parent; anything else, such as content elements inside
        // text, uses the logical parent, because VisualTreeHelper.GetParent only accepts visuals.
        // Returns null when the top of the tree is reached without a match.
        while (d is not null and not T)
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    public static DataGridTextColumn Text(string header, string path, double width = double.NaN,
        bool bold = false, bool star = false, bool right = false)
    {
        // This style applies to the TextBlock shown in each cell; long text is cut with an
        // ellipsis instead of wrapping.
        var cell = new Style(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        cell.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        if (bold) cell.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        if (right) cell.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

        // The width rule checks star first, then NaN: star:true gives 1*, width 120 gives 120
        // pixels, and the default NaN gives Auto. The sort key is the same path as the binding.
        var col = new DataGridTextColumn
        {
            Header = L.T(header),
            Binding = new System.Windows.Data.Binding(path),
            ElementStyle = cell,
            SortMemberPath = path,
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : double.IsNaN(width) ? DataGridLength.Auto : new DataGridLength(width)
        };
        if (right)
        {
            // The header style is based on NxGridHeader so the shared header look is kept and only
            // the alignment is changed to right, matching the right-aligned cells.
            var head = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), Style("NxGridHeader"));
            head.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            col.HeaderStyle = head;
        }
        return col;
    }

    /// <summary>Zwei-Zeilen-Spalte: Hauptwert fett, Zusatz klein und grau.</summary>
    public static DataGridTemplateColumn TwoLine(string header, string mainPath, string subPath,
        double width = double.NaN, bool star = false)
    {
        // FrameworkElementFactory describes the cell content once; the DataTemplate creates a new
        // StackPanel with both TextBlocks for every row, each bound to that row's item.
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));

        var main = new FrameworkElementFactory(typeof(TextBlock));
        main.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(mainPath));
        main.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        main.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

        var sub = new FrameworkElementFactory(typeof(TextBlock));
        sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(subPath));
        sub.SetValue(TextBlock.FontSizeProperty, 11.5);
        sub.SetValue(TextBlock.ForegroundProperty, NxColors.Muted);
        sub.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

        stack.AppendChild(main);
        stack.AppendChild(sub);

        // Sorting uses only mainPath, so the grey second line never affects the order.
        return new DataGridTemplateColumn
        {
            Header = L.T(header),
            CellTemplate = new DataTemplate { VisualTree = stack },
            SortMemberPath = mainPath,
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : double.IsNaN(width) ? DataGridLength.Auto : new DataGridLength(width)
        };
    }

    public static DataGridTemplateColumn Badge(string header, string path, double width = 130)
    {
        // Each cell gets a StatusBadge whose Text is bound to path; the width is fixed, 130 pixels
        // by default, rather than auto-sized.
        var factory = new FrameworkElementFactory(typeof(StatusBadge));
        factory.SetBinding(StatusBadge.TextProperty, new System.Windows.Data.Binding(path));
        return new DataGridTemplateColumn
        {
            Header = L.T(header),
            CellTemplate = new DataTemplate { VisualTree = factory },
            Width = new DataGridLength(width),
            SortMemberPath = path
        };
    }

    /// <summary>Aktionsspalte: jeder Tupel = (Text, Aktion, sichtbar-wenn-Bindingpfad oder null).</summary>
    public static DataGridTemplateColumn Actions(string header, double width, params (string Text, Action<object> Do, string? VisibleWhen)[] buttons)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        foreach (var (text, action, visibleWhen) in buttons)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentControl.ContentProperty, L.T(text));
            btn.SetValue(Control.PaddingProperty, new Thickness(10, 3, 10, 3));
            btn.SetValue(FrameworkElement.MinHeightProperty, 28.0);
            btn.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            btn.SetValue(Control.FontSizeProperty, 12.0);
            // Binding with path "." sets Tag to the row's item itself, which is how the click
            // handler learns which row was clicked.
            btn.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding("."));
            // The VisibleWhen path must point to a boolean on the row item: true shows the button,
            // false collapses it so the remaining buttons close up.
            if (visibleWhen is not null)
                btn.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(visibleWhen)
                {
                    Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
                });
            btn.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                // Marking the Click handled stops it from bubbling to the row and grid. The action
                // runs only when Tag holds a row item.
                e.Handled = true;
                if (s is FrameworkElement { Tag: { } row }) action(row);
            }));
            panel.AppendChild(btn);
        }

        // No SortMemberPath is set, so this column gives the grid no sort key.
        return new DataGridTemplateColumn
        {
            Header = L.T(header),
            CellTemplate = new DataTemplate { VisualTree = panel },
            Width = new DataGridLength(width)
        };
    }

    /// <summary>
    /// Starts without text; the caller fills it in later.
    /// </summary>
    public static TextBlock Footer()
        => new TextBlock { FontSize = 12.5, Foreground = NxColors.Muted, Margin = new Thickness(2, 8, 0, 0) };

    public static TextBlock Muted(string text = "", double size = 13)
        => new TextBlock { Text = L.T(text), FontSize = size, Foreground = NxColors.Muted, TextWrapping = TextWrapping.Wrap };
}

/// <summary>Umschalter im Pillen-Stil (RadioButtons als Style NxPill).</summary>
public sealed class Pills : StackPanel
{
    public string Selected { get; private set; } = "";
    private readonly Dictionary<string, RadioButton> _buttons = new();
    /// <summary>
    /// Each instance gets its own group name, so radio buttons in two Pills on the same page do not
    /// uncheck each other.
    /// </summary>
    private readonly string _group = "pills-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// True only while the first option is being preselected in the constructor; it keeps onChanged
    /// from firing for that initial selection.
    /// </summary>
    private bool _starting;

    public Pills(Action<string> onChanged, (string Key, string Text)[] options)
    {
        Orientation = Orientation.Horizontal;
        foreach (var (key, text) in options)
        {
            var rb = new RadioButton
            {
                Content = L.T(text), GroupName = _group,
                Style = PageKit.Style("NxPill"), Tag = key
            };
            rb.Checked += (_, _) =>
            {
                // Selected is updated on every check, including the initial one, even when the
                // callback is suppressed.
                Selected = key;
                if (!_starting) onChanged(key);
            };
            _buttons[key] = rb;
            Children.Add(rb);
        }
        // With no options nothing is checked, and Selected stays an empty string.
        if (options.Length > 0)
        {
            _starting = true;
            Selected = options[0].Key;
            _buttons[options[0].Key].IsChecked = true;
            _starting = false;
        }
    }

    /// <summary>
    /// An unknown key is ignored; the new text is passed through L.T like the original caption.
    /// </summary>
    public void SetText(string key, string text)
    {
        if (_buttons.TryGetValue(key, out var b)) b.Content = L.T(text);
    }

    public void Select(string key)
    {
        // Checking a button raises Checked, so onChanged runs. Setting a button that is already
        // checked raises no event, so no callback. An unknown key is ignored.
        if (_buttons.TryGetValue(key, out var b)) b.IsChecked = true;
    }
}

/// <summary>Reiterleiste mit Unterstrich.</summary>
public sealed class UnderlineTabs : Border
{
    public string Selected { get; private set; } = "";
    private readonly Dictionary<string, RadioButton> _buttons = new();

    /// <summary>
    /// Unlike Pills, no tab starts selected: Selected stays empty and nothing is checked until the
    /// user clicks a tab or Select is called.
    /// </summary>
    public UnderlineTabs(Action<string> onChanged, (string Key, string Text)[] options)
    {
        BorderBrush = NxColors.Border;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Margin = new Thickness(0, 0, 0, 14);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var group = "tabs-" + Guid.NewGuid().ToString("N");
        foreach (var (key, text) in options)
        {
            var rb = new RadioButton
            {
                Content = L.T(text), GroupName = group,
                Style = PageKit.Style("NxUnderlineTab")
            };
            // There is no start-up guard here, so every change of tab, including one made through
            // Select, calls onChanged.
            rb.Checked += (_, _) => { Selected = key; onChanged(key); };
            _buttons[key] = rb;
            row.Children.Add(rb);
        }
        Child = row;
    }

    public void Select(string key)
    {
        // The IsChecked check avoids setting an already selected tab again, so the callback runs
        // only when the selection actually changes; an unknown key does nothing.
        if (_buttons.TryGetValue(key, out var b) && b.IsChecked != true) b.IsChecked = true;
    }
}
