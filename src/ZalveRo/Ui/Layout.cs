using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRo.Services;
namespace ZalveRo.Ui;
/// <summary>The page chrome every workspace page was hand-rolling: a left-to-right run of controls,
/// a header/filters/grid grid, and a DataGrid with the detail panel docked beside it.</summary>
public static class Layout
{
    /// <summary>A left-to-right row of controls.</summary>
    public static StackPanel Row(params UIElement[] items)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        foreach (UIElement item in items)
            row.Children.Add(item);
        return row;
    }

    /// <summary>A top-to-bottom stack, for a card whose rows are not worth a <see cref="Grid"/>.</summary>
    public static StackPanel Stack(params UIElement[] items)
    {
        StackPanel stack = new();
        foreach (UIElement item in items)
            stack.Children.Add(item);
        return stack;
    }

    /// <summary>Places elements left to right, each in a column of the width the caller gives —
    /// how the filter bars and the ticket header lay out.</summary>
    public static Grid Columns(params (UIElement, GridLength)[] cells)
    {
        Grid grid = new();
        int column = 0;
        foreach ((UIElement element, GridLength width) in cells)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            // Cells take columns in the order given, starting at 0.
            Grid.SetColumn(element, column++);
            grid.Children.Add(element);
        }
        return grid;
    }

    /// <summary>A star-sized column.</summary>
    public static GridLength Star => new(1, GridUnitType.Star);
    /// <summary>A column of fixed width.</summary>
    public static GridLength Px(double v) => new(v);
    /// <summary>A column sized to its content.</summary>
    public static GridLength Auto => GridLength.Auto;

    /// <summary>A grid with the detail panel docked to the right of the list rather than stacked
    /// underneath it — the fixed panel pushed the grid ever further down, down to where no rows
    /// showed at all on a typical window.</summary>
    public static Grid ListWithDetail(DataGrid grid, TextBlock footer, ColumnDefinition detailColumn,
        Border detailCard)
    {
        DockPanel top = new();
        // The footer is docked and added first, so the bordered grid fills the space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        top.Children.Add(footer);
        top.Children.Add(new Border
        {
            BorderBrush = NxColors.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Background = Brushes.White, Child = grid
        });

        Grid split = new();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The caller's own ColumnDefinition goes in as is, so changing its Width later resizes or
        // hides the detail panel. A definition already in another grid cannot be added here.
        split.ColumnDefinitions.Add(detailColumn);
        split.Children.Add(top);
        // Overwrites any margin the card already had.
        detailCard.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(detailCard, 1);
        split.Children.Add(detailCard);
        return split;
    }

    /// <summary>A page: a fixed header row, an optional filter row, and a grid that takes what is
    /// left — what every workspace page did with its own RowDefinitions and Grid.Row attachments.</summary>
    public static Grid Page(UIElement header, UIElement? filters, UIElement body)
    {
        Grid outer = new() { Margin = new Thickness(28, 22, 28, 22) };
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outer.Children.Add(header);
        // With no filters, row 1 stays empty and its Auto height collapses to zero.
        if (filters != null)
        {
            Grid.SetRow(filters, 1);
            outer.Children.Add(filters);
        }
        Grid.SetRow(body, 2);
        outer.Children.Add(body);
        return outer;
    }

    /// <summary>A wrapping row of filter controls, each given the same end-wise margin unless it
    /// already carries one of its own.</summary>
    public static WrapPanel Filters(params UIElement[] items)
    {
        WrapPanel wrap = new() { Margin = new Thickness(0, 0, 0, 12) };
        foreach (UIElement item in items)
        {
            // Elements that are not FrameworkElements are added without a margin.
            if (item is FrameworkElement element)
            {
                // default is all zeros, so an element deliberately given a zero margin also gets
                // the filter spacing.
                if (element.Margin == default)
                    element.Margin = new Thickness(0, 0, 10, 6);
            }
            wrap.Children.Add(item);
        }
        return wrap;
    }

    /// <summary>A filter bar's picker over the given entries, the first one selected, calling back
    /// whenever the selection changes.</summary>
    public static ComboBox Combo(double width, IEnumerable<Pick> items, Action changed)
    {
        List<Pick> list = items.ToList();
        ComboBox combo = new() { Width = width, MinHeight = 34 };
        combo.ItemsSource = list;
        // An empty list leaves nothing selected (-1).
        combo.SelectedIndex = list.Count > 0 ? 0 : -1;
        combo.VerticalContentAlignment = VerticalAlignment.Center;
        // Subscribed after the first item is selected, so building the combo never calls changed.
        combo.SelectionChanged += (_, _) => changed();
        return combo;
    }
}
