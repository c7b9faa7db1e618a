/*
 * Holds only a status text for the storage-location label screen. BoPrintItem is one location row
 * with four integer fields and a code string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>보관위치(box) 행.</summary>
public class BoPrintItem
{
    public int Wh { get; set; }
    public int Pa { get; set; }
    public int Lr { get; set; }
    public int Hi { get; set; }

    /// <summary>보관위치 코드.</summary>
    public string LocationCode { get; set; } = "";
}

/// <summary>보관위치 구역 인쇄 VM — Delphi DBC-BarCode!882</summary>
public partial class BoPrintViewModel : ObservableObject
{
    [ObservableProperty] private string _statusText = "보관위치 인쇄 — 범위 설정 후 인쇄하세요.";
}
