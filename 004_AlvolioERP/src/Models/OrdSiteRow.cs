/*
 * Holds one order row for the multi-marketplace grid. The toolkit generates change-notifying
 * properties from the underscore fields, and Bex, Obno and No1 also raise RowState so a bound row
 * colour follows their edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// OrdSite(다사이트 주문) 그리드 행 1건.
/// </summary>
public partial class OrdSiteRow : ObservableObject
{
	/// <summary>
	/// Bex also feeds BexLabel: 0 shows nothing, 1 a check, 3 a star, and any other code its
	/// digits, so 2 shows as "2".
	/// </summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(RowState))] [NotifyPropertyChangedFor(nameof(BexLabel))] private int _bex;
	/// <summary>
	/// Codes outside 31–35 fall back to digits in GcodeLabel, so 30 shows as "30".
	/// </summary>
	[ObservableProperty] private int _gcode;

	/// <summary>BEX 코드 → 표시 라벨 (✓ / ★ 또는 원본 숫자)</summary>
	public string BexLabel => Bex switch
	{
		0 => "",
		1 => "✓",
		3 => "★",
		_ => Bex.ToString()
	};

	/// <summary>판매처 코드 → 쇼핑몰명</summary>
	public string GcodeLabel => Gcode switch
	{
		31 => "CAFE24",
		32 => "쿠팡",
		33 => "네이버",
		34 => "11번가",
		35 => "옥션·G마켓",
		_  => Gcode.ToString()
	};

	[ObservableProperty] private string _xkey = "";
	[ObservableProperty] private string _jdate = "";
	[ObservableProperty] private string _okey = "";
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(RowState))] private string _obno = "";
	[ObservableProperty] private string _gName = "";
	[ObservableProperty] private string _jname = "";
	[ObservableProperty] private string _jtel = "";
	[ObservableProperty] private string _bname = "";
	[ObservableProperty] private string _btel = "";
	[ObservableProperty] private string _bjuso = "";
	[ObservableProperty] private long? _scode;
	[ObservableProperty] private string _sname = "";
	[ObservableProperty] private string _kug = "";
	[ObservableProperty] private string _osc = "";
	[ObservableProperty] private string _osna = "";
	[ObservableProperty] private string _osku = "";
	[ObservableProperty] private string _ogu1 = "";
	[ObservableProperty] private string _ogu2 = "";
	[ObservableProperty] private string _ogu3 = "";
	/// <summary>
	/// A null No1 outranks every other state, giving NoMatch even when Bex is 3. With No1 set, an
	/// empty Obno still outranks Bex, so No1=5, Obno="", Bex=3 gives NoTracking.
	/// </summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(RowState))] private int? _no1;
	[ObservableProperty] private string _bdate = "";
	[ObservableProperty] private string _bgu4 = "";
	[ObservableProperty] private string _sg1 = "";
	[ObservableProperty] private int _bsu;
	/// <summary>
	/// New rows start selected.
	/// </summary>
	[ObservableProperty] private bool _isSelected = true;

	/// <summary>
	/// GD Row 색상 조건용 파생 상태.
	/// NoMatch(No1 없음=미매칭) > NoTracking(OBNO 없음) > Done(BEX=3) > Normal
	/// </summary>
	public string RowState =>
		No1 is null              ? "NoMatch"    : // 주문서 미업로드
		string.IsNullOrEmpty(Obno) ? "NoTracking" : // OBNO 미부여
		Bex == 3                 ? "Done"       : // 완료
		"Normal";
}
