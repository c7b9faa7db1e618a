using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels.Dev;

public partial class UiSamplerViewModel : ObservableObject
{
}
