/*
 * Avalonia user control that loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace Velriro.PatchManager.Client.Views;

public partial class ModuleDetectionView : UserControl
{
    public ModuleDetectionView()
    {
        InitializeComponent();
    }
}
