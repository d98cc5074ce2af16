/*
 * Lets the user paste a fare-rule display and previews what FareRuleText reads from it, reading it
 * again on every edit. Read rebuilds the preview from scratch each time. It sets Result to the
 * parse only when rules were found, so blank or unreadable text leaves Result null. OnSave sets
 * DialogResult only while Result is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveRo.Services;
using ZalveRo.Ui;

namespace ZalveRo.Views.Editors;

/// <summary>Paste the GDS fare-rule display; refund and change conditions are read from it.</summary>
public sealed class FareRulesPasteWindow : EditorWindow
{
    private readonly TextBox _text;
    private readonly StackPanel _preview = new();
    /// <summary>
    /// Null whenever the current text is blank or the parse found nothing; OnSave depends on this
    /// to refuse saving.
    /// </summary>
    public FareRuleResult? Result { get; private set; }

    public FareRulesPasteWindow() : base("Paste fare rules", 860)
    {
        Subtitle = "In the GDS, display the fare rules of the priced fare and copy the PENALTIES part (category 16). Endorsements such as NONREF/CHNG FEE SAR200 are read too.";
        SaveButton.Content = L.T("Use This");
        _text = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"), FontSize = 13, Height = 300,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 40000,
        };
        Field("Fare rules", _text, true);
        AddElement(_preview, true);
        _text.TextChanged += (_, _) => Read();
        // On load the clipboard is pasted in only if the box is still empty and its text parses
        // with Found true; assigning Text fires TextChanged, which runs Read. ExternalException is
        // swallowed because clipboard access can fail while another process holds it, leaving the
        // box empty.
        Loaded += (_, _) =>
        {
            _text.Focus();
            try { if (Clipboard.ContainsText() && _text.Text.Length == 0)
            {
                var clipboard = Clipboard.GetText();
                if (FareRuleText.Read(clipboard).Found) _text.Text = clipboard;
            } } catch (System.Runtime.InteropServices.ExternalException) { }
        };
        // Runs once so the empty-state message is shown before anything is typed.
        Read();
    }

    private void Read()
    {
        _preview.Children.Clear();
        if (_text.Text.Trim().Length == 0) { Result = null;
            _preview.Children.Add(new TextBlock { Text = L.T("Nothing pasted yet."), Foreground = NxColors.Muted }); return; }
        var r = FareRuleText.Read(_text.Text);
        Result = r.Found ? r : null;
        if (r.Found)
            _preview.Children.Add(new TextBlock
            {
                Text = FareRuleText.Summary(r.Rules), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6),
            });
        // Checks are sorted bad, then warn, then any other level; OrderBy is stable, so checks of
        // equal level keep their parsed order. Any level other than ok or warn gets the cross and
        // danger colour, but only bad turns the message text red.
        foreach (var (level, text) in r.Checks.OrderBy(c => c.Level == "bad" ? 0 : c.Level == "warn" ? 1 : 2))
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 2) };
            line.Inlines.Add(new System.Windows.Documents.Run(level == "ok" ? "✓  " : level == "warn" ? "⚠  " : "✗  ")
            { Foreground = level == "ok" ? NxColors.Success : level == "warn" ? NxColors.Warning : NxColors.Danger, FontWeight = FontWeights.Bold });
            line.Inlines.Add(new System.Windows.Documents.Run(text) { Foreground = level == "bad" ? NxColors.Danger : NxColors.Text });
            _preview.Children.Add(line);
        }
    }

    protected override void OnSave()
    {
        // Blocks closing while nothing usable was read, so a true DialogResult always comes with a
        // non-null Result.
        if (Result == null) { ShowError("No change or refund conditions were found in the text."); return; }
        DialogResult = true;
    }
}
