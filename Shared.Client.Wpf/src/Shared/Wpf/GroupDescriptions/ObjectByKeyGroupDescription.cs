using System.ComponentModel;
using System.Globalization;

namespace Shared.Wpf.GroupDescriptions;

/// <summary>
/// Groups items by an object they point to, compared by that object's key instead of by
/// reference: the first instance seen for a key is the group name for every item with that key,
/// so instances from different loads that share a key fall into one group. Items whose group
/// object is null fall into a null group.
/// </summary>
public class ObjectByKeyGroupDescription<TItem, TGroup, TKey> : GroupDescription
    where TGroup : class
{
    private readonly Func<TItem, TGroup?> _groupSelector;
    private readonly Func<TGroup, TKey> _keySelector;
    // Keyed by the boxed key, since TKey may be nullable (Guid?); a null key has its own slot.
    private readonly Dictionary<object, TGroup> _groupsByKey = new();
    private TGroup? _nullKeyGroup;

    public ObjectByKeyGroupDescription(Func<TItem, TGroup?> groupSelector, Func<TGroup, TKey> keySelector)
    {
        _groupSelector = groupSelector;
        _keySelector = keySelector;
    }

    public override object? GroupNameFromItem(object item, int level, CultureInfo culture)
    {
        if (item is not TItem typedItem)
        {
            return null;
        }

        var group = _groupSelector(typedItem);
        if (group == null)
        {
            return null;
        }

        object? key = _keySelector(group);
        if (key == null)
        {
            return _nullKeyGroup ??= group;
        }

        if (!_groupsByKey.TryGetValue(key, out var canonical))
        {
            canonical = group;
            _groupsByKey[key] = canonical;
        }

        return canonical;
    }

    public override bool NamesMatch(object groupName, object itemName)
    {
        if (groupName is TGroup group && itemName is TGroup itemGroup)
        {
            return EqualityComparer<TKey>.Default.Equals(_keySelector(group), _keySelector(itemGroup));
        }

        return Equals(groupName, itemName);
    }
}
