using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Code
{
    /// <summary>고객/상품/현금/서비스/상품세분 구분 목록의 한 행 (gegu/sagu/jegu/segu/sag1~3 등 공용).</summary>
    public partial class GubuRow : ObservableObject
    {
        [ObservableProperty] private string _gcode = "";
        [ObservableProperty] private string _gname = "";
    }
}
