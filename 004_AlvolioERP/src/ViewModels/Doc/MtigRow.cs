/*
 * Holds one row of a billing-statement list: a check flag that raises change notifications, plus
 * amounts, codes and contact fields that are set once. Each numeric code is turned into text by
 * indexing a fixed label table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.ViewModels.Doc;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Common;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;
using Alvolio.Windows.WPF;
using Wpf.Ui.Controls;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 청구서 발행 목록의 행
/// </summary>
public sealed partial class MtigRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;
    public int CheckSeq { get; set; }
    public string Mday { get; set; } = "";
    public string No1 { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public int Vx { get; set; }
    private static readonly string[] VxLabels = { "", "청구", "포함", "없음", "수정" };
    /// <summary>
    /// Out-of-range codes show empty text instead of throwing, e.g. Vx 7 shows "", and index 0 is
    /// left blank here.
    /// </summary>
    public string VxLabel => Vx >= 0 && Vx < VxLabels.Length ? VxLabels[Vx] : "";
    public decimal Tgs { get; set; }
    public decimal Ig { get; set; }
    public int Igub { get; set; }
    /// <summary>
    /// Unlike the other tables this one starts at a real label, so Igub 0 shows text.
    /// </summary>
    private static readonly string[] IgubLabels = { "현금", "은행", "어음", "카드", "기타", "상품권" };
    public string IgubLabel => Igub >= 0 && Igub < IgubLabels.Length ? IgubLabels[Igub] : "";
    public decimal Hg { get; set; }
    public decimal Hms { get; set; }
    public int Ck1 { get; set; }
    /// <summary>
    /// Only code 1 has text; codes 0, 2 and 3 show blank, just like unknown codes.
    /// </summary>
    private static readonly string[] Ck1Labels = { "", "미처리", "", "" };
    public string Ck1Label => Ck1 >= 0 && Ck1 < Ck1Labels.Length ? Ck1Labels[Ck1] : "";
    public int Ck2 { get; set; }
    /// <summary>
    /// Same layout as Ck1Labels: only Ck2 1 shows a label.
    /// </summary>
    private static readonly string[] Ck2Labels = { "", "발행", "", "" };
    public string Ck2Label => Ck2 >= 0 && Ck2 < Ck2Labels.Length ? Ck2Labels[Ck2] : "";
    public string GereName { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Htel { get; set; } = "";
    public string Fax { get; set; } = "";
    public string Bigo { get; set; } = "";
    public string Juso { get; set; } = "";
}
