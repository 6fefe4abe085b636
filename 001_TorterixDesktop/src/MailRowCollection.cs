/*
 * Swaps the whole row list with a single Reset notification instead of one event per row, raising
 * Count only when it changes and Item[] always.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Controls;
using Torterix.Core;
using MimeKit;

namespace Torterix.Desktop;

internal sealed class MailRowCollection : ObservableCollection<MailRow>
{
    public void ReplaceAll(IReadOnlyList<MailRow> next)
    {
        CheckReentrancy();
        var countChanged = Count != next.Count;
        Items.Clear();
        foreach (var row in next) Items.Add(row);
        if (countChanged) OnPropertyChanged(new(nameof(Count)));
        OnPropertyChanged(new("Item[]"));
        OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
    }
}
