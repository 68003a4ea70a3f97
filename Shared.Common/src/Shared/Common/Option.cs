namespace Shared.Common;

/// <summary>
/// One entry of a pick list: the item it stands for (null for an entry such as "all") and the text shown for it.
/// </summary>
public class Option<T>
{
    public Option(T? item, string text)
    {
        Item = item;
        Text = text;
    }

    public T? Item { get; }

    public string Text { get; }
}
