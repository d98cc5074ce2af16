using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using ZalveRo.Services;
namespace ZalveRo.Ui;
/// <summary>Translates the text a screen's own XAML carries - texts, hints, button captions, headers,
/// column headers and tooltips - in place into the language the agent chose.</summary>
public static class XamlText
{
    /// <summary>Sets the element's text direction to match the chosen language.</summary>
    public static void Direction(FrameworkElement root)
        => root.FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Translates a window's title and every text in the tree beneath it; does nothing in English.</summary>
    public static void Apply(DependencyObject root)
    {
        // Returns before walking, so in English nothing in the tree is touched, images included.
        if (L.Code == "en") return;
        if (root is Window window && !string.IsNullOrEmpty(window.Title))
            window.Title = L.T(window.Title);
        Walk(root, 0);
    }
    private static void Walk(DependencyObject d, int depth)
    {
        // Stops 200 levels down; anything deeper stays untranslated.
        if (depth > 200) return;
        switch (d)
        {
            case TextBlock tb:
                // A block built out of several runs has its text in the runs, so each run is
                // translated on its own.
                if (tb.Inlines.Count > 1)
                {
                    foreach (Inline inline in tb.Inlines)
                    {
                        if (inline is Run run)
                            run.Text = L.T(run.Text);
                    }
                }
                else if (!string.IsNullOrEmpty(tb.Text))
                    tb.Text = L.T(tb.Text);
                break;
            // Hints live in the TextBox's Tag. Only a string Tag is translated.
            case TextBox tbox when tbox.Tag is string hint:
                tbox.Tag = L.T(hint);
                break;
            // ComboBoxItems keep their content. A headered control with string content is caught
            // here, so its header is handled on the next line, because the case below is not
            // reached.
            case ContentControl cc when cc.Content is string text && cc is not ComboBoxItem:
                cc.Content = L.T(text);
                if (cc is HeaderedContentControl { Header: string header } headered) headered.Header = L.T(header);
                break;
            // Reached only when the content is not a string.
            case HeaderedContentControl hc when hc.Header is string h:
                hc.Header = L.T(h);
                break;
            case DataGrid dg:
                foreach (DataGridColumn column in dg.Columns)
                {
                    if (column.Header is string columnHeader)
                        column.Header = L.T(columnHeader);
                }
                break;
            case Image image:
                // Images keep their left-to-right orientation.
                if (L.Rtl)
                    image.FlowDirection = FlowDirection.LeftToRight;
                break;
        }
        // Tooltips are checked on every element, whichever case above ran.
        if (d is FrameworkElement fe && fe.ToolTip is string tip)
            fe.ToolTip = L.T(tip);
        // Only logical children are visited, not template-generated visuals. That is why DataGrid
        // column headers are handled explicitly above.
        foreach (object child in LogicalTreeHelper.GetChildren(d))
        {
            if (child is DependencyObject dependency) Walk(dependency, depth + 1);
        }
    }
}
