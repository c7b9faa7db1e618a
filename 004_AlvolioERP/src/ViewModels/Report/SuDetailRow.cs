/*
 * Holds one bindable row of a detail grid for a transaction-type summary screen; the generated
 * properties raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Report;

/// <summary>거래유형별 합계 화면의 거래내역 하단 DataGrid 한 행.</summary>
public partial class SuDetailRow : ObservableObject
{
    [ObservableProperty] private string _mgu = "";
    [ObservableProperty] private string _mday = "";
    [ObservableProperty] private string _gereName = "";
    [ObservableProperty] private string _sName = "";
    [ObservableProperty] private string _kug = "";
    [ObservableProperty] private string _unit = "";
    /// <summary>
    /// Su is the only numeric field; every other field, Pbg included, is stored as text.
    /// </summary>
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private string _pbg = "";
}
