/*
 * Holds the editing state of a warehouse receipt, with the list of receipts, the selected supplier
 * and warehouse, the amounts, the print options and the commands. Selecting a list row starts
 * loading that record. Changing the date either starts the date-change flow or reloads the
 * supplier's previous balances (Jjg, Jjg2). VAT, payment (Ig) and discount (Dcg) changes recompute
 * the balances Hms and Hms2. The Loading flag and the edit mode suppress side effects while a
 * record is being filled in, and most edits call TouchDirty.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigViewModel : DirtyTrackingViewModel
{
    // ──────────────────────────────────────────────────────────────
    // 리스트
    // ──────────────────────────────────────────────────────────────
    partial void OnSelectedRowChanged(MtigListRow? value)
    {
        // A cleared selection loads nothing, and the editor keeps its current contents.
        if (value == null)
            return;
        _ = LoadRecordAsync(value.Mday, value.No1);
    }

    // ──────────────────────────────────────────────────────────────
    // 기본 정보
    // ──────────────────────────────────────────────────────────────
    partial void OnSelectedWarehouseChanged(WarehouseItem? value)
    {
        // Skipped while Loading, so filling in a record neither overwrites Cno nor marks the
        // document dirty.
        if (value == null || Loading)
            return;
        Cno = value.Cno;
        TouchDirty();
    }

    // ──────────────────────────────────────────────────────────────
    // 거래처
    // ──────────────────────────────────────────────────────────────

    partial void OnMdayChanged(DateTime value)
    {
        // Each guard suppresses the handler: no edit mode, a record being loaded, or the date
        // being restored.
        if (Mode == EditMode.None)
            return;

        if (Loading)
            return;

        if (_isRestoringMday)
            return;

        // A saved, unmodified record whose date now differs from the original goes to the
        // date-change flow instead of reloading balances. Both sides are compared as yyyy-MM-dd
        // strings, so the time of day is ignored.
        if (!_isNewMode && !_isChangingDate && Mode == EditMode.Edit
            && !IsDirty && !string.IsNullOrEmpty(_origMday)
            && value.ToString("yyyy-MM-dd") != _origMday)
        {
            _ = OnMdayChangedDateChangeAsync(value);
            return;
        }

        // Calriren.CalrirenInt parses the supplier code from CodeText. Zero or less means there is no
        // supplier, so no balance is fetched.
        var code  = Calriren.CalrirenInt(CodeText);
        if (code <= 0) return;

        var mdayStr = value.ToString("yyyy-MM-dd");
        // A new record passes 0 as its number, and an existing record passes its No1.
        var no1     = _isNewMode ? 0L : No1;
        // LoadJjg2Async starts only after the LoadJjgAsync task completes, whether or not that
        // task succeeded. Neither task is awaited.
        _ = LoadJjgAsync(code, mdayStr, no1).ContinueWith(_ => LoadJjg2Async(code, Xkey, mdayStr, no1));
    }

    // ──────────────────────────────────────────────────────────────
    // 금액 계산
    // ──────────────────────────────────────────────────────────────

    /// <summary>부가세 구분(Vx) 변경 시 재계산</summary>
    partial void OnVxChanged(int value)
    {
        // IsVatEditable depends on Vx, so the binding is refreshed before the totals are
        // recalculated.
        OnPropertyChanged(nameof(IsVatEditable));
        Recalculate();
        TouchDirty();
    }

    /// <summary>
    /// 부가세(Vat) 변경 시 자동계산 — Vx==4(사용자지정) 때만 재계산
    /// </summary>
    partial void OnVatChanged(decimal value)
    {
        // Only in mode 4 does a typed VAT feed the total directly, as Hap = Gs + Vat. For example,
        // Gs 10000 and Vat 1000 give Hap 11000.
        if (Vx == 4)
        {
            Hap = Gs + value;
            OnPropertyChanged(nameof(HmsCalc));  // 합계금액 미리보기 갱신
            TouchDirty();
        }
    }

    partial void OnIgChanged(decimal value)
    {
        // Hms = Jjg + Hap - Ig - Dcg. For example, Jjg 5000, Hap 11000, Ig 3000 and Dcg 1000 give
        // 12000. Hms2 uses Jjg2 in the same formula.
        Hms  = Jjg + Hap - value - Dcg;
        Hms2 = Jjg2 + Hap - value - Dcg;
        TouchDirty();
    }

    partial void OnDcgChanged(decimal value)
    {
        // Same formula as the payment handler, with the new discount taking the place of Dcg.
        Hms  = Jjg + Hap - Ig - value;
        Hms2 = Jjg2 + Hap - Ig - value;
        TouchDirty();
    }

    // ──────────────────────────────────────────────────────────────
    // 제품 설정 연동
    // ──────────────────────────────────────────────────────────────

    partial void OnSelectedItemChanged(TsanItem? value)
    {
        // HasSelectedItem is derived from SelectedItem, so its binding is refreshed on every
        // change.
        OnPropertyChanged(nameof(HasSelectedItem));
    }
}
