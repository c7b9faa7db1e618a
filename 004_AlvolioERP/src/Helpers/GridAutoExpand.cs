using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Alvolio.ERP.Helpers;

/// <summary>
/// 품목 그리드 빈 행 자동 확장: 마지막 행에 값이 들어오면 빈 행을 덧붙이고,
/// 품목 다중선택 결과를 현재 행부터 채운다.
/// </summary>
public static class GridAutoExpand
{
    /// <summary>변경된 행(sender)이 마지막 행이고 비어 있지 않으면 빈 행을 추가.</summary>
    public static void AutoAddIfNeeded<T>(ObservableCollection<T> items, object? sender, Func<T> factory, Func<T, bool> isEmpty)
    {
        if (sender is not T row || items.Count == 0) return;
        if (!ReferenceEquals(items[^1], row) || isEmpty(row)) return;
        items.Add(factory());
    }

    /// <summary>목록이 비었거나 마지막 행이 비어 있지 않으면 빈 행 하나를 덧붙임.</summary>
    public static void EnsureTrailingBlank<T>(ObservableCollection<T> items, Func<T> factory, Func<T, bool> isEmpty)
    {
        if (items.Count == 0 || !isEmpty(items[^1])) items.Add(factory());
    }

    /// <summary>추가되는 행마다 값 변경을 감시해 마지막 행이 채워지면 빈 행을 덧붙임.</summary>
    public static void Watch<T>(ObservableCollection<T> items, Func<T> factory, Func<T, bool> isEmpty)
    {
        void OnRowChanged(object? s, PropertyChangedEventArgs e) => AutoAddIfNeeded(items, s, factory, isEmpty);
        items.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (var it in e.NewItems.OfType<INotifyPropertyChanged>()) it.PropertyChanged += OnRowChanged;
            if (e.OldItems != null)
                foreach (var it in e.OldItems.OfType<INotifyPropertyChanged>()) it.PropertyChanged -= OnRowChanged;
        };
        foreach (var it in items.OfType<INotifyPropertyChanged>()) it.PropertyChanged += OnRowChanged;
    }

    /// <summary>
    /// 다중선택 결과 적용: 첫 건은 current 행에, 나머지는 그 다음 행부터. 다음 행이 비어 있으면 채우고,
    /// 값이 있으면 그 자리에 새 행을 끼워 넣는다. 끝나면 renumber 를 부르고 첫 건을 받은 행을 돌려준다.
    /// </summary>
    public static T ApplyMulti<T, TRow>(ObservableCollection<T> items, T? current, IList<TRow> list, Func<T> factory,
        Action<T, TRow> apply, Func<T, bool> hasValue, Action<bool> setLoading, Action renumber) where T : class
    {
        if (list == null || list.Count == 0) return current!;
        int idx = current != null ? items.IndexOf(current) : -1;
        if (idx < 0)
        {
            idx = items.Count;
            for (int i = 0; i < items.Count; i++)
                if (!hasValue(items[i])) { idx = i; break; }
        }
        setLoading(true);
        try
        {
            for (int k = 0; k < list.Count; k++)
            {
                int at = idx + k;
                T row;
                if (at < items.Count && (k == 0 || !hasValue(items[at]))) row = items[at];
                else { row = factory(); items.Insert(Math.Min(at, items.Count), row); }
                apply(row, list[k]);
            }
            renumber();
        }
        finally { setLoading(false); }
        return items[idx];
    }
}
