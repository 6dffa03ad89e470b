using Avalonia.Controls;

namespace Velriro.PatchManager.Client.Views;

/// <summary>
/// Configuration view for the backup settings required before patch installation.
/// </summary>
public partial class ConfigurationView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationView"/> class.
    /// </summary>
    public ConfigurationView()
    {
        // Loads the AXAML markup; without it the styles, bindings and controls of this view never
        // exist.
        InitializeComponent();
    }
}
