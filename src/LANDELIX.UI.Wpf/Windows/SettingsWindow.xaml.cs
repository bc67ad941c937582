using System.Windows;
using LANDELIX.UI.Wpf.ViewModels;

namespace LANDELIX.UI.Wpf.Windows;

/// <summary>클라이언트 설정 창. 저장 버튼으로 설정을 커밋하고 창을 닫는다.</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only this button commits; closing the window any other way skips Persist.
        _vm.Persist();
        Close();
    }
}
