/*
 * Avalonia user control whose constructor just loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia;

namespace Velriro.PatchManager.Client.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
       // Without this call the markup's controls are never created.
       InitializeComponent();
    }
}
