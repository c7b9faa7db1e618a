/*
 * Defines list entries and an editable customer record for data binding. GubunItem and SgItem pair
 * an integer code with a display Name. CustomerRow keeps its category and classification as plain
 * ints, Gcode and Sg.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code
{
    public class GubunItem : ObservableObject
    {
        public int Gcode { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Returning Name lets a list control with no display member show the entry's name instead
        /// of the type name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class SgItem : ObservableObject
    {
        /// <summary>
        /// Like Gcode above, this is a plain auto-property, so setting it raises no PropertyChanged
        /// event.
        /// </summary>
        public int Sg { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    // 그리드에 “즉시 반영”되는 실시간 편집용
    public partial class CustomerRow : ObservableObject
    {
        /// <summary>
        /// The toolkit's source generator turns each field into a public property, for example
        /// _tbEmail into TbEmail. That property's setter raises PropertyChanged only when the new
        /// value differs.
        /// </summary>
        [ObservableProperty] private long _code;
        [ObservableProperty] private int _gcode;
        [ObservableProperty] private int _sg;

        /// <summary>
        /// Strings start empty rather than null, so freshly created rows bind without null values.
        /// </summary>
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _bname = "";
        [ObservableProperty] private string _tel = "";
        [ObservableProperty] private string _htel = "";
        [ObservableProperty] private string _fax = "";
        [ObservableProperty] private string _juso = "";
        [ObservableProperty] private string _zip = "";

        [ObservableProperty] private string _bsaup = "";   // 사업자번호
        [ObservableProperty] private string _daepyo = "";  // 대표자
        [ObservableProperty] private string _but = "";     // 업태
        [ObservableProperty] private string _buj = "";     // 종목
        [ObservableProperty] private string _bjuso = "";   // 사업장주소

        [ObservableProperty] private string _bigo = "";

        /// <summary>
        /// This is stored as an int, not a bool, and no range is enforced here.
        /// </summary>
        [ObservableProperty] private int _bvx;             // VAT 사용 여부

        [ObservableProperty] private string _tbBus = "";   // 담당부서
        [ObservableProperty] private string _tbName = "";  // 담당자
        [ObservableProperty] private string _tbTel = "";   // 폰번호
        [ObservableProperty] private string _tbEmail = ""; // 메일주소
    }
}
