/*
 * Row for bulk-printing transaction statements; each field becomes a property that notifies the
 * grid when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>거래 계산서 대량 출력 그리드 행 — 5 필드(NO1/SDAY/STXT/DNAME/MEMO).</summary>
public partial class ServiceRow : ObservableObject
{
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _sday = "";
    [ObservableProperty] private string _stxt = "";
    [ObservableProperty] private string _dname = "";
    [ObservableProperty] private string _memo = "";
}
