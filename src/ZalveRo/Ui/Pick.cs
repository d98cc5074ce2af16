namespace ZalveRo.Ui;

/// <summary>One choice in a list: the value kept, and the text shown.</summary>
public sealed record Pick(string Id, string Text)
{
    public static Pick None { get; } = new("", "");

    public override string ToString() => Text;
}
