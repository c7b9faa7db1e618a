/*
 * Keeps the form's fields as observable properties; the toolkit generates a public property for
 * each marked field whose setter raises PropertyChanged only when the value really changes. Fields
 * tagged NotifyPropertyChangedFor also notify the named dependent members, so bound totals,
 * visibility and checkbox values refresh when any input changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// MTIG siparis fisi ViewModel.
/// </summary>
public partial class MtigViewModel : DirtyTrackingViewModel
{
    // === Teklif / Cari ===
    [ObservableProperty] private string _fax = "";

    // === Cari ===
    [ObservableProperty] private int _customerSg;

    // === Proje / Hareketler ===
    [ObservableProperty] private decimal _gereHms;
    /// <summary>
    /// These string fields start as empty strings rather than null, so bindings see text before any
    /// data is loaded.
    /// </summary>
    [ObservableProperty] private string _gereBsaup = "";
    [ObservableProperty] private string _gereBdepo = "";
    [ObservableProperty] private string _gereBjuso = "";
    [ObservableProperty] private string _gereBut = "";
    [ObservableProperty] private string _gereBuj = "";

    // === Bottom Summary: Toplama & Indirim ===
    [ObservableProperty] private int _vx;
    [ObservableProperty] private decimal _gs;
    [ObservableProperty] private decimal _vat;
    /// <summary>
    /// Hap, Ig and Dcg each notify HmsCalc, JjgToday and Hms2Today, so an edit to any of them
    /// refreshes all three. Any new input to these totals needs the same attributes, or the screen
    /// keeps showing old values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HmsCalc))]
    [NotifyPropertyChangedFor(nameof(JjgToday))]
    [NotifyPropertyChangedFor(nameof(Hms2Today))]
    private decimal _hap;

    // === Bottom Summary: Indirim & Toplamlar ===
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HmsCalc))]
    [NotifyPropertyChangedFor(nameof(JjgToday))]
    [NotifyPropertyChangedFor(nameof(Hms2Today))]
    private decimal _ig;
    [ObservableProperty] private int _igub;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HmsCalc))]
    [NotifyPropertyChangedFor(nameof(JjgToday))]
    [NotifyPropertyChangedFor(nameof(Hms2Today))]
    private decimal _dcg;
    /// <summary>
    /// Hms and Tgs notify no dependents, so setting them refreshes only their own bindings.
    /// </summary>
    [ObservableProperty] private decimal _hms;
    [ObservableProperty] private decimal _tgs;

    // === Kayit anahtarlari ===
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private long _dam;
    [ObservableProperty] private long _hno;
    /// <summary>
    /// Each change to Xkey also notifies OrderPanelVisibility and HasXKey.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderPanelVisibility))]
    [NotifyPropertyChangedFor(nameof(HasXKey))]
    private string _xkey = "";

    // === Secenekler ===
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ck1Bool))]
    private string _ck1 = "";
    /// <summary>
    /// Ck1 and Ck2 stay strings; each change also notifies its matching Ck1Bool or Ck2Bool.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ck2Bool))]
    private string _ck2 = "";

    // === Misyonci / Iscilik yardimci alanlari ===
    [ObservableProperty] private string _ordJname = "";
    [ObservableProperty] private string _ordBname = "";
    [ObservableProperty] private string _ordBjuso = "";
    [ObservableProperty] private string _ordPrintCname = "";
    [ObservableProperty] private string _ordPrintTel = "";
    /// <summary>
    /// Jjg notifies only JjgToday, and Jjg2 only Hms2Today.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JjgToday))]
    private decimal _jjg;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hms2Today))]
    private decimal _jjg2;
    [ObservableProperty] private decimal _hms2;
    [ObservableProperty] private int _com;
}
