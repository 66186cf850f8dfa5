/*
 * Window that only loads its XAML markup; App hands it to TrayService.
 */
using Microsoft.UI.Xaml;

namespace JalveLix.App;

public sealed partial class HiddenWindow : Window
{
    public HiddenWindow()
    {
        InitializeComponent();
    }
}
