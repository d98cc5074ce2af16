using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalveRo.Services;
namespace ZalveRo.Ui;
/// <summary>Building blocks for the detail drawer shared by the workspace pages (Customers, the three ticket pages, Refunds and Voids), which used to each carry their own copy of this code.</summary>
public static class Detail
{
    /// <summary>A section heading inside a drawer.</summary>
    public static TextBlock Heading(string text) => new()
    {
        Text = L.T(text), FontSize = 14, FontWeight = FontWeights.SemiBold,
        Foreground = NxColors.Text, Margin = new Thickness(0, 16, 0, 6)
    };
    /// <summary>A small tinted note - an error, a warning, a notice or a success line.</summary>
    public static Border Box(string text, Brush background) => new()
    {
        Background = background, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9),
        Margin = new Thickness(0, 6, 0, 0),
        Child = new TextBlock
        {
            Text = L.T(text), FontSize = 12.5, Foreground = NxColors.Text, TextWrapping = TextWrapping.Wrap
        }
    };
    /// <summary>Two-column key/value facts, read-only.</summary>
    public static Grid Facts(params (string, string)[] facts)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Facts with an empty value are skipped and take no row. A null value throws here.
        foreach ((string label, string value) in facts.Where(f => f.Item2.Length > 0))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock key = new()
            {
                Text = L.T(label), FontSize = 12.5, Foreground = NxColors.Muted,
                Margin = new Thickness(0, 2, 8, 2)
            };
            TextBlock read = new()
            {
                Text = value, FontSize = 12.5, Foreground = NxColors.Text, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(key, row);
            Grid.SetRow(read, row);
            Grid.SetColumn(read, 1);
            grid.Children.Add(key);
            grid.Children.Add(read);
            row++;
        }
        return grid;
    }
    /// <summary>The drawer's title line: a status badge docked to the right, the title filling the
    /// remaining width so a long title wraps instead of running off the edge.</summary>
    public static DockPanel TitleLine(string title, string badge)
    {
        DockPanel head = new();
        // An empty badge adds no badge at all. The badge must not be null.
        if (badge.Length > 0)
        {
            StatusBadge status = new()
            {
                Text = badge, VerticalAlignment = VerticalAlignment.Center
            };
            // The badge is docked and added before the title. As the DockPanel's last child, the
            // title takes the remaining width.
            DockPanel.SetDock(status, Dock.Right);
            head.Children.Add(status);
        }
        head.Children.Add(new TextBlock
        {
            Text = title, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = NxColors.Text,
            TextWrapping = TextWrapping.Wrap
        });
        return head;
    }
    /// <summary>A secondary drawer action: a small button that returns whether it changed anything,
    /// and reloads the drawer when it did.</summary>
    public static Button Small(string text, Func<bool> action, Action refresh,
        bool primary = false, bool danger = false)
    {
        Button button = new()
        {
            Content = L.T(text), Padding = new Thickness(12, 5, 12, 5), MinHeight = 30,
            Margin = new Thickness(0, 0, 6, 6), FontSize = 12.5
        };
        if (primary)
            button.Style = PageKit.Style("NxPrimaryButton");
        // Checked after primary, so when both flags are set the danger style wins.
        if (danger)
            button.Style = PageKit.Style("NxDangerButton");
        button.Click += (_, _) =>
        {
            // The drawer reloads only when the action reports a change. An action returning false
            // leaves it as it is.
            if (action())
                refresh();
        };
        return button;
    }

    /// <summary>A drawer action that simply runs when clicked; whatever reloading it needs is up
    /// to the action itself.</summary>
    public static Button Do(string text, Action action, bool primary = false)
    {
        Button button = new()
        {
            Content = L.T(text), Padding = new Thickness(12, 5, 12, 5), MinHeight = 30,
            Margin = new Thickness(0, 0, 6, 6), FontSize = 12.5
        };
        if (primary)
            button.Style = PageKit.Style("NxPrimaryButton");
        // Any result of the action is ignored here; no refresh is run.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>One section of a drawer's menu.</summary>
    public static Button Menu(string text, params (string Item, Action Do)[] items)
    {
        Button menu = new()
        {
            Content = L.T(text) + "  ▾", Padding = new Thickness(12, 5, 12, 5), MinHeight = 30,
            Margin = new Thickness(0, 0, 6, 6), FontSize = 12.5
        };
        // The popup is rebuilt on every click. Headers are translated and the RTL direction is
        // read when the menu opens.
        menu.Click += (_, _) =>
        {
            ContextMenu popup = new()
            {
                PlacementTarget = menu, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            // Menu entries written as "Group › Item" are grouped under sub-menus, so a page with
            // many Create/Print entries stays navigable instead of being one long flat list.
            Dictionary<string, MenuItem> groups = new();
            foreach ((string item, Action run) in items)
            {
                // A bare "-" becomes a separator, never an entry.
                if (item == "-")
                {
                    popup.Items.Add(new System.Windows.Controls.Separator());
                    continue;
                }
                // The separator is 3 characters, hence cut + 3. "Create › Invoice" gives group
                // "Create" and leaf "Invoice". Only the first separator splits: "A › B › C" gives
                // leaf "B › C". cut > 0 keeps text that starts with the separator as one flat
                // entry.
                int cut = item.IndexOf(" › ", StringComparison.Ordinal); // locale-independent
                string group = cut > 0 ? item[..cut] : item;
                string leaf = cut > 0 ? item[(cut + 3)..] : "";
                // Flat entries use the whole text as header. A trailing separator with nothing
                // after it also yields a flat entry under the group text.
                MenuItem entry = new() { Header = L.T(leaf.Length > 0 ? leaf : group), Padding = new Thickness(6, 5, 14, 5) };
                entry.Click += (_, _) => run();
                if (leaf.Length == 0)
                    popup.Items.Add(entry);
                else
                {
                    // Groups are keyed by the untranslated text, and items sharing a group merge
                    // into one sub-menu. The sub-menu sits where its group first appears, and it
                    // has no action of its own.
                    if (!groups.TryGetValue(group, out MenuItem? sub))
                    {
                        sub = new MenuItem { Header = L.T(group), Padding = new Thickness(6, 5, 14, 5) };
                        groups[group] = sub;
                        popup.Items.Add(sub);
                    }
                    sub.Items.Add(entry);
                }
            }
            popup.IsOpen = true;
        };
        return menu;
    }
    /// <summary>A label row with a right-aligned (optionally coloured, optionally clickable) value - the
    /// summary lines in the payment and refund/void drawers.</summary>
    public static DockPanel Line(string left, string right, Brush? rightColor = null,
        Action? click = null, bool bold = false)
    {
        DockPanel line = new()
        {
            Margin = new Thickness(0, 3, 0, 3)
        };
        TextBlock number = new()
        {
            Text = right, FontSize = 12.5, Foreground = rightColor ?? NxColors.Muted,
            Margin = new Thickness(8, 0, 0, 0),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        DockPanel.SetDock(number, Dock.Right);
        line.Children.Add(number);
        line.Children.Add(new TextBlock
        {
            Text = left, FontSize = 12.5, Foreground = NxColors.Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        });
        if (click != null)
        {
            line.Cursor = Cursors.Hand;
            // The transparent background makes the whole row hit-testable. With no background,
            // only the two texts would take the click.
            line.Background = Brushes.Transparent;
            line.MouseLeftButtonUp += (_, _) => click();
        }
        return line;
    }
    /// <summary>A divider inside a drawer.</summary>
    public static Border Separator() => new()
    {
        Height = 1, Background = NxColors.Border, Margin = new Thickness(0, 6, 0, 6)
    };
    /// <summary>An empty-state block shown over a drawer's content area, with the same glyph-circle and
    /// title/message treatment a page gets from <see cref="EmptyState"/>.</summary>
    public static UIElement Empty(string glyph, string title, string message) => new EmptyState
    {
        Glyph = glyph, Title = title, Message = message
    };
    /// <summary>A drawer's title line with the Close button docked to its right edge, so the two
    /// never overlap however the language changes the title's width.</summary>
    public static DockPanel Head(string title, string badge, Action close)
    {
        Button closeButton = new()
        {
            Content = "✕", Width = 28, MinHeight = 26, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            ToolTip = L.T("Close"), Margin = new Thickness(8, 0, 0, 0)
        };
        closeButton.Click += (_, _) => close();
        DockPanel head = new();
        // The close button is docked and added before the title line, so the title line fills the
        // rest of the width and wraps before reaching it.
        DockPanel.SetDock(closeButton, Dock.Right);
        head.Children.Add(closeButton);
        head.Children.Add(TitleLine(title, badge));
        return head;
    }
}
