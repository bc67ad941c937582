using System.Windows.Controls;
using LANDELIX.UI.Wpf.ViewModels;

namespace LANDELIX.UI.Wpf.Pages;

/// <summary>로그인 화면. 표시되면 저장된 계정으로 자동 로그인을 한 번 시도한다.</summary>
public partial class LoginPage : UserControl
{
    public LoginPage(LoginViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.TrySilentAsync();
    }
}
