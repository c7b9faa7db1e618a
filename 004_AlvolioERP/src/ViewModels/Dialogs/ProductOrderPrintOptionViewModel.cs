/*
 * Holds a sort choice and two print toggles, Check1 (header) and Check2 (total row). The two
 * change hooks keep the toggles in the three allowed combinations.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 제품생산계획서 인쇄 옵션 다이얼로그 ViewModel.
/// ProductOrderPrintOptionDialog와 1:1 대응.
///
/// 체크 3개의 관계:
///   - 헤더보기(Check1)는 독립 — 사용자가 직접 켜고 끔
///   - 합계표시(Check2)를 켜면 헤더보기(Check1)는 자동으로 켜짐
///       CheckSum = true 이면 Check1 = true 강제
///   - 헤더보기(Check1)를 끄면 합계표시(Check2)도 자동으로 꺼짐
///       Check1 = false 이면 Check2 = false 강제
///
/// 즉 허용되는 조합:
///   Check1=false, Check2=false  → 끔 (둘 다 X)
///   Check1=true,  Check2=false  → 헤더보기만
///   Check1=true,  Check2=true   → 헤더보기 + 합계표시
/// </summary>
public partial class ProductOrderPrintOptionViewModel : ObservableObject
{
    /// <summary>
    /// Starts at index 1 rather than 0.
    /// </summary>
    [ObservableProperty] private int _sortIndex = 1;

    /// <summary>헤더보기. 헤더 영역(상호·기간·페이지)을 인쇄할지. 합계표시를 켜면 자동으로 켜짐.</summary>
    [ObservableProperty]
    private bool _check1 = true;

    /// <summary>
    /// 합계표시. 하단에 합계 행을 인쇄할지.
    /// 켜면 헤더보기(Check1)는 자동으로 켜진다 (합계만 인쇄되고 헤더는 인쇄되지 않는 상황 방지).
    /// </summary>
    [ObservableProperty]
    private bool _check2;

    /// <summary>
    /// Clearing Check2 here re-enters OnCheck2Changed with false, which does nothing, so the
    /// cascade stops after one step.
    /// </summary>
    partial void OnCheck1Changed(bool value)
    {
        // 헤더보기를 끄면 합계표시도 자동으로 꺼짐
        if (!value) Check2 = false;
    }

    /// <summary>
    /// If Check1 was off, setting it calls OnCheck1Changed(true), which does nothing. If Check1 was
    /// already on, the generated setter does not raise a change at all.
    /// </summary>
    partial void OnCheck2Changed(bool value)
    {
        // 합계를 켜면 헤더보기도 자동으로 켜짐
        if (value) Check1 = true;
    }
}
