/*
 * Holds the options of the per-item, per-customer sales summary print and keeps them as indented
 * JSON in PrintSettings/CalrirenPrt_call.json beside the executable. Collect copies a PCallViewModel
 * into a new settings object that Save can write. Load reads that object back or falls back to
 * defaults on any failure. ApplyToViewModel pushes a settings object back onto the view model, and
 * the properties on both sides match one to one by name.
 */
using System.IO;
using System.Text.Json;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 품목별거래처별 판매집계자료인쇄 설정 저장·불러오기.
/// VB 의 CalrirenPrt_call.call 에 해당 (Basicmenu.bas:8177).
///
/// 원본은 출력폼을 따로 두지 않고 인쇄 직전 mtidg 에 label18(기간문구) /
/// label19(거래처): label2(vat) / label20(정렬) 을 직접 써 넣는 방식이다.
/// ERP 는 PCMguCombo(SelectedIndex)·PeriodText·VatText·SortText 가 모두
/// ViewModel 프로퍼티이므로 설정도 프로퍼티 그대로 둔다.
/// </summary>
public class PCallPrintSettings
{
    /// <summary>기본인쇄형태(ComboBox1) - SelectedIndex. 0=거래처별 1=품목별</summary>
    public int TypeIndex { get; set; }

    /// <summary>거래처선택(ComboBox2) - SelectedIndex</summary>
    public int MguIndex { get; set; } = 1;

    /// <summary>기간독립(ComboBox3) - SelectedIndex</summary>
    public int PeriodMode { get; set; }

    /// <summary>VAT선택(ComboBox4) - SelectedIndex. 0=VAT별도 1=VAT포함</summary>
    public int VatMode { get; set; }

    /// <summary>정렬(ComboBox5) - SelectedIndex</summary>
    public int SortIndex { get; set; }

    /// <summary>품목별합산(CheckBox1)</summary>
    public bool SumByItem { get; set; }

    /// <summary>수량합계(CheckBox2)</summary>
    public bool PrintQtySum { get; set; }

    /// <summary>직인인쇄(CheckBox3)</summary>
    public bool PrintStamp { get; set; }

    /// <summary>기하인쇄(CheckBox4) - 비고셀.</summary>
    public bool PrintFooter { get; set; }

    /// <summary>사업자인쇄(CheckBox5)</summary>
    public bool PrintBiz { get; set; }

    /// <summary>예치금 음수표시(CheckBox6)</summary>
    public bool DepositNegSign { get; set; }

    /// <summary>
    /// Holds the free text for the remark cell; it starts empty rather than null.
    /// </summary>
    public string FooterText { get; set; } = "";

    private static string FilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintSettings", "CalrirenPrt_call.json");

    public static PCallPrintSettings Load()
    {
        try
        {
            // A missing file, a parse failure or JSON null gives a fresh instance, where MguIndex
            // is 1 and everything else is zero, false or empty.
            if (!File.Exists(FilePath)) return new PCallPrintSettings();
            return JsonSerializer.Deserialize<PCallPrintSettings>(File.ReadAllText(FilePath))
                   ?? new PCallPrintSettings();
        }
        catch { return new PCallPrintSettings(); }
    }

    public void Save()
    {
        try
        {
            // Creates the folder before writing, and any I/O or serialization error is swallowed
            // without being reported.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    /// <summary>현재 ViewModel 의 인쇄옵션을 묶는다. 저장(<see cref="Save"/>)은
    /// 이 결과를, [처음으로] 복귀는 <see cref="ApplyToViewModel"/> 을 쓴다.</summary>
    public static PCallPrintSettings Collect(PCallViewModel vm) => new()
    {
        TypeIndex = vm.TypeIndex,
        MguIndex = vm.MguIndex,
        PeriodMode = vm.PeriodMode,
        VatMode = vm.VatMode,
        SortIndex = vm.SortIndex,
        SumByItem = vm.SumByItem,
        PrintQtySum = vm.PrintQtySum,
        PrintStamp = vm.PrintStamp,
        PrintFooter = vm.PrintFooter,
        PrintBiz = vm.PrintBiz,
        DepositNegSign = vm.DepositNegSign,
        FooterText = vm.FooterText,
    };

    public static void ApplyToViewModel(PCallPrintSettings s, PCallViewModel vm)
    {
        // MguIndex is not copied back, so the customer selection on the view model stays as it is
        // while every other option, including FooterText, is replaced.
        vm.TypeIndex = s.TypeIndex;
        vm.PeriodMode = s.PeriodMode;
        vm.VatMode = s.VatMode;
        vm.SortIndex = s.SortIndex;
        vm.SumByItem = s.SumByItem;
        vm.PrintQtySum = s.PrintQtySum;
        vm.PrintStamp = s.PrintStamp;
        vm.PrintFooter = s.PrintFooter;
        vm.PrintBiz = s.PrintBiz;
        vm.DepositNegSign = s.DepositNegSign;
        vm.FooterText = s.FooterText;
    }
}
