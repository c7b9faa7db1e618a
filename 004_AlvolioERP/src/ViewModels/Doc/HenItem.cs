/*
 * Holds one document line for data binding, with generated change-notifying properties plus
 * read-only values computed from Gu and CodeId on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Doc
{
    public partial class HenItem : ObservableObject
    {
        [ObservableProperty] private int _no2;
        [ObservableProperty] private string _gu = "9";  // 구분 9(제조)1(용역)2(불량)
        public bool IsEditable => Gu == "9";
        /// <summary>
        /// Code takes the text before the first dash, trimmed and padded or cut to three
        /// characters, while Id is the trimmed text after that dash, so "AB-123" gives "AB " and
        /// "123"; without a dash Id is empty.
        /// </summary>
        [ObservableProperty] private string _codeId = "";  // ecode
        public string Gubu { get; set; } = "";    // guCode
        /// <summary>ecode 앞 3자리 (Code 컬럼 표시용)</summary>
        public string Code => (CodeId.Split('-')[0].Trim() + "   ").Substring(0, 3);

        /// <summary>ecode 뒤 (Id 컬럼 표시용)</summary>
        public string Id => CodeId.Split('-') is { Length: > 1 } p ? p[1].Trim() : "";
        [ObservableProperty] private string _jname = "";  // jname
        [ObservableProperty] private string _kname = "";  // kname (규격)
        [ObservableProperty] private decimal _ig;        // ig (수량)
        [ObservableProperty] private decimal _tg;        // tg (포함 수량)
        [ObservableProperty] private long _guCode;      // guCode (FK → hengu)
        [ObservableProperty] private string _gcode = "";// gcode (창고)
    }
}
