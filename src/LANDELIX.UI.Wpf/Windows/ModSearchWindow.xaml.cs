/*
 * Mod search window. The injected view model is both exposed through ViewModel and set as
 * DataContext for bindings.
 */
using System.Windows;
using LANDELIX.UI.Wpf.ViewModels;

namespace LANDELIX.UI.Wpf.Windows;

/// <summary>모드 이름 검색 창. DI로 ModSearchViewModel을 받는다.</summary>
public partial class ModSearchWindow : Window
{
    public ModSearchViewModel ViewModel { get; }

    public ModSearchWindow(ModSearchViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;
    }
}
