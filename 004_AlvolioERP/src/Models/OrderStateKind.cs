/*
 * Supplies order-state options as a new collection on each All() call, and ToString shows Name,
 * which already carries the code prefix.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

/// <summary>주문 상태 7종.</summary>
public class OrderStateKind
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;

    /// <summary>
    /// The codes skip 4, so Code is not a list position, and a state has to be found by its Code.
    /// </summary>
    public static ObservableCollection<OrderStateKind> All() =>
    [
        new() { Code = 0, Name = "0 - 입금전" },
        new() { Code = 1, Name = "1 - 배송준비중" },
        new() { Code = 2, Name = "2 - 배송완료" },
        new() { Code = 3, Name = "3 - 포장중" },
        new() { Code = 5, Name = "5 - 회수중" },
        new() { Code = 6, Name = "6 - 취소완료" },
        new() { Code = 7, Name = "7 - 교환완료" },
    ];
}
