using System.Windows.Controls;
using LANDELIX.UI.Wpf.ViewModels;

namespace LANDELIX.UI.Wpf.Pages;

/// <summary>메인 화면. 표시되면 서버 목록과 상태를 불러오기 시작한다.</summary>
public partial class MainShellPage : UserControl
{
    public MainShellPage(MainShellViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.InitializeAsync();
    }
}
