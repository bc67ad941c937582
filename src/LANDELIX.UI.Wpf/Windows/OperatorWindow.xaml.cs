using System.Windows;
using LANDELIX.UI.Wpf.ViewModels;

namespace LANDELIX.UI.Wpf.Windows;

/// <summary>운영자 모드 설정 창. 로드되면 기존 설정을 불러온다.</summary>
public partial class OperatorWindow : Window
{
    public OperatorWindow(OperatorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Settings load after the window is shown; the constructor does not wait.
        Loaded += async (_, _) => await vm.InitializeAsync();
    }
}
