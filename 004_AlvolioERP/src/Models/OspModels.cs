/*
 * Defines observable item rows for a grid and a plain row type for raw item values. Fields marked
 * ObservableProperty become notifying properties. SeqDisplay is computed from IsSummary and SeqNo,
 * so the change hooks for those two re-raise its notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

public partial class OspItem : ObservableObject
{
    [ObservableProperty] private string _xkey = "";
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _sg1 = "";
    [ObservableProperty] private int _ock;
    [ObservableProperty] private string _sName = "";
    [ObservableProperty] private string _kug = "";
    /// <summary>
    /// Ksc is nullable here, unlike OspRow.Ksc.
    /// </summary>
    [ObservableProperty] private long? _ksc;
    [ObservableProperty] private decimal _psu;

    [ObservableProperty] private string _ckLabel = "";
    [ObservableProperty] private decimal _bulkSum;
    [ObservableProperty] private decimal _weightSum;
    [ObservableProperty] private decimal _bkx;
    [ObservableProperty] private decimal _bky;
    [ObservableProperty] private decimal _bkz;
    [ObservableProperty] private decimal _bulk;
    [ObservableProperty] private decimal _bper;
    [ObservableProperty] private decimal _weight;

    [ObservableProperty] private string _aTm = "";
    [ObservableProperty] private string _aCode = "";
    [ObservableProperty] private string _uTm = "";
    [ObservableProperty] private string _uCode = "";
    [ObservableProperty] private string _pTm = "";
    [ObservableProperty] private string _pCode = "";

    // ===== 화면 표시 =====
    /// <summary>합계행 여부 — SN 표시값 "*"</summary>
    [ObservableProperty] private bool _isSummary;

    /// <summary>순번(1..n)</summary>
    [ObservableProperty] private int _seqNo;

    /// <summary>
    /// Sn is separate from SeqNo and has no effect on SeqDisplay.
    /// </summary>
    [ObservableProperty] private int _sn;

    /// <summary>그리드 SN열 바인딩값 — 합계행은 "*"</summary>
    public string SeqDisplay => IsSummary ? "*" : (SeqNo > 0 ? SeqNo.ToString() : "");

    /// <summary>
    /// SeqDisplay is computed, not stored, so bound cells refresh only through these hooks. SeqNo 3
    /// shows "3", 0 shows an empty string, and IsSummary true shows "*" whatever SeqNo is.
    /// </summary>
    partial void OnIsSummaryChanged(bool value) => OnPropertyChanged(nameof(SeqDisplay));
    partial void OnSeqNoChanged(int value) => OnPropertyChanged(nameof(SeqDisplay));
}

/// <summary>
/// Uses public fields with no change notification, and Ss starts at 1.
/// </summary>
public class OspRow
{
    public string Okey = "";
    public string Xkey = "";
    public long Scode;
    public decimal Ss = 1m;
    public string Sg1 = "";
    public int Sn, No1;
    public long Ksc;
    public decimal Osu, Psu;
}
