using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels;

public partial class TabItemModel : ObservableObject
{
    /// <summary>KEY (ClassFullName + "|" + ImageKey) — 중복 체크용</summary>
    [ObservableProperty] private string _key = "";

    /// <summary>Tab 표시 이름 (TabItem.Header)</summary>
    [ObservableProperty] private string _header = "";

    /// <summary>실제 UserControl — Host.Content 로 바인딩</summary>
    [ObservableProperty] private object? _content;
}
