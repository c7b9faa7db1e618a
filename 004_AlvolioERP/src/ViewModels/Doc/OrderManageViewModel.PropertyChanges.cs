/*
 * Keeps an order screen's dependent state in step. Each generated property-change hook refreshes
 * the Save, Refund and Misship buttons, raises change notices for derived balance and fee values,
 * or applies shipping defaults. The OSgu code and the selected loss kind mirror each other, and
 * equality checks stop the two hooks from triggering each other endlessly. Static helpers format
 * order state codes and values, and private nested types hold product dimensions, auto-packed box
 * groups and packing-grid rows.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using Alvolio.ERP.Models;
using DataTable = System.Data.DataTable;
using DataView = System.Data.DataView;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace Alvolio.ERP.ViewModels.Doc;

// ══════════════════════════════════════════════════════════════════════════════
//  주문 관리 ViewModel
// ══════════════════════════════════════════════════════════════════════════════

public partial class OrderManageViewModel : ObservableObject
{
    // ══════════════════════════════════════════════════════════════════════
    //  속성 변경 처리
    // ══════════════════════════════════════════════════════════════════════

    partial void OnIsNewChanged(bool value)
    {
        // Commands cache their CanExecute result, so the buttons stay enabled or disabled as they
        // were until they are told to re-query it.
        SaveCommand.NotifyCanExecuteChanged();
        RefundCommand.NotifyCanExecuteChanged();
        MisshipCommand.NotifyCanExecuteChanged();
    }

    partial void OnGereCodeChanged(long value)
    {
        // A code of zero or less clears the name at once. Any other code starts a load that is not
        // awaited, so GereName is filled in later.
        if (value <= 0)
            GereName = "";
        else
            LoadGereNameAsync(value);
        RefundCommand.NotifyCanExecuteChanged();
        MisshipCommand.NotifyCanExecuteChanged();
    }

    partial void OnOsgChanged(decimal value)
    {
        // BalanceRemain is announced again here and in the Obg1, Obg2 and Oig hooks, so views
        // bound to it re-read it after any of these four values changes.
        OnPropertyChanged(nameof(BalanceRemain));
    }

    partial void OnObg1Changed(decimal value)
    {
        OnPropertyChanged(nameof(BalanceRemain));
        // Obg1 is the only input here that also triggers a change notice for CustomerShipFee.
        OnPropertyChanged(nameof(CustomerShipFee));
    }

    partial void OnObg2Changed(decimal value)
    {
        OnPropertyChanged(nameof(BalanceRemain));
    }

    partial void OnOigChanged(decimal value)
    {
        OnPropertyChanged(nameof(BalanceRemain));
    }

    partial void OnOXkeyChanged(string value)
    {
        RefundCommand.NotifyCanExecuteChanged();
        MisshipCommand.NotifyCanExecuteChanged();
    }

    partial void OnOSguChanged(long value)
    {
        // A code with no match selects LossKinds[0], so LossKinds must not be empty. That fallback
        // then sets OSgu to the first entry's code, so 99
        // becomes that code. IsObg1Manual is true only for code 1.
        var match = LossKinds.FirstOrDefault(l => l.Code == value) ?? LossKinds[0];
        if (SelectedLossKind != match)
            SelectedLossKind = match;
        else if (match.Code != value)
            OSgu = match.Code;
        IsObg1Manual = value == 1;
    }

    partial void OnSelectedLossKindChanged(OrderLossKind? value)
    {
        // A null selection leaves OSgu as it was. The inequality check ends the round trip with
        // OnOSguChanged.
        if (value != null && OSgu != value.Code)
            OSgu = value.Code;
    }

    partial void OnSelectedOrderStateChanged(OrderStateKind? value)
    {
        RefundCommand.NotifyCanExecuteChanged();
        MisshipCommand.NotifyCanExecuteChanged();
    }

    partial void OnNewOrdbgShipKindChanged(ShipKindCode? value)
    {
        // No defaults are applied when the ship kind is null or has an empty code.
        if (value == null || string.IsNullOrEmpty(value.Code)) return;
        ApplyShipDefaults(value.Code);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  도우미
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>주문 상태 코드 → 표시 문자열</summary>
    internal static string OrderStateText(int v) => v switch
    {
        0 => "준비",
        1 => "창고",
        2 => "포장",
        3 => "완료",
        4 => "취소",
        _ => ""
    };

    /// <summary>작은따옴표 이스케이프</summary>
    internal static string EscapeQuotes(string v)
        => string.IsNullOrEmpty(v) ? "" : v.Replace("'", "''");

    /// <summary>null 이면 "0"</summary>
    internal static string ToStringOrZero(object v)
        => v?.ToString() ?? "0";

    // ══════════════════════════════════════════════════════════════════════
    //  임시 클래스
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>SangView 에서 가져온 상품 정보 (크기, 부피, 무게)</summary>
    private class SangInfo
    {
        public decimal Bkx, Bky, Bkz, Bulk, Bper, Weight;
        /// <summary>
        /// Bper is 1 and all sizes and weight are 0.
        /// </summary>
        public static SangInfo Default => new() { Bper = 1m };
    }

    /// <summary>자동 배분 박스 그룹</summary>
    private class AutoBin
    {
        public List<OsanItem> Items = [];
        /// <summary>
        /// Box stays null until a box is chosen for the group.
        /// </summary>
        public BoxFit? Box;
    }

    /// <summary>MTIG Grid(anSang) 행 — DataRow 인터페이스</summary>
    private class OspMem
    {
        public OsanItem ParentOsan; // 행이 어느 박스(OSAN)에 속하는지 추적
        public int Sn;            // 순번
        public long Ksc;           // 상품 코드
        public decimal Osu;         // 기준 수량
        public decimal Psu;         // 포장 수량
        public string Sg1 = "";        // 창고 코드
        public string Okey = "";        // ORDBG 키
        /// <summary>
        /// Ss starts at 1 unless it is set.
        /// </summary>
        public decimal Ss = 1;           // 배수
    }
}
