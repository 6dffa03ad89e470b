using Avalonia.Controls;

namespace Velriro.PatchManager.Client.Views;

/// <summary>
/// Shows the running patch: steps, modules, the current operation and the log lines, all bound to
/// ProgressViewModel.
/// </summary>
public partial class ProgressView : UserControl
{
    public ProgressView()
    {
        InitializeComponent();
    }
}
