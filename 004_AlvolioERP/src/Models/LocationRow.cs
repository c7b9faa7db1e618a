/*
 * Holds one storage-location row for binding. Each field becomes a generated public property that
 * raises change notification, so values set in code reach the view. The type carries no logic of
 * its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.Models;

public partial class LocationRow : ObservableObject
{
    /// <summary>
    /// Every string property starts empty rather than null, so bindings and comparisons need no
    /// null checks.
    /// </summary>
    [ObservableProperty] private string _cno = "";
    [ObservableProperty] private string _cbo = "";
    [ObservableProperty] private string _sname = "";
    [ObservableProperty] private string _kug = "";      // 분류(박스/사진/파일)
    [ObservableProperty] private string _unit = "";     // 상품단위
    [ObservableProperty] private decimal _cjg;
    [ObservableProperty] private decimal _su;
    [ObservableProperty] private int _mcode;
    [ObservableProperty] private int _xx;
    [ObservableProperty] private int _yy;
    [ObservableProperty] private int _scode;
    [ObservableProperty] private int _cnt;
    [ObservableProperty] private string _fname = "";        // 원본 파일명
    [ObservableProperty] private long _fsz;                 // 파일 크기
    [ObservableProperty] private string _gu = "";           // 1 이면 통합 최상단
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private bool _isHighlighted;   // 검색 일치 여부
}
