using System.Reactive;
using ReactiveUI;
using Velriro.PatchManager.Client.Services;
using Velriro.PatchManager.Client.Utils;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// ViewModel for Welcome View
/// Displays product information and the license agreement
/// </summary>
public class WelcomeViewModel : ViewModelBase
{
    /// <summary>
    /// These defaults are what the welcome screen shows until a caller assigns other values through
    /// the setters.
    /// </summary>
    private string _applicationName = "GarriZo Manager";
    private string _applicationVersion = "1.0.0";
    private string _companyName = "Velriro Inc";
    private string _welcomeMessage = "Welcome to the GarriZo Manager.";
    private bool _isLicenseAccepted;
    private bool _showLicenseText;
    /// <summary>
    /// Loaded once per instance when the view model is built, so a failed load leaves the fallback
    /// message here instead of throwing from the constructor.
    /// </summary>
    private string _licenseText = GetFullLicenseText();

    public WelcomeViewModel()
    {
    }

    /// <summary>
    /// Gets the full license text from the bundled file (embedded resource)
    /// </summary>
    private static string GetFullLicenseText()
    {
        return LicenseLoader.GetLicenseText();
    }

    /// <summary>
    /// Gets or sets the application name
    /// </summary>
    public string ApplicationName
    {
        get => _applicationName;
        // RaiseAndSetIfChanged raises PropertyChanged only when the new value differs, so
        // assigning the same string again does not refresh bindings.
        set => this.RaiseAndSetIfChanged(ref _applicationName, value);
    }

    /// <summary>
    /// Gets or sets the application version
    /// </summary>
    public string ApplicationVersion
    {
        get => _applicationVersion;
        set => this.RaiseAndSetIfChanged(ref _applicationVersion, value);
    }

    /// <summary>
    /// Gets or sets the company name
    /// </summary>
    public string CompanyName
    {
        get => _companyName;
        set => this.RaiseAndSetIfChanged(ref _companyName, value);
    }

    /// <summary>
    /// Gets or sets the welcome message
    /// </summary>
    public string WelcomeMessage
    {
        get => _welcomeMessage;
        set => this.RaiseAndSetIfChanged(ref _welcomeMessage, value);
    }

    /// <summary>
    /// Gets or sets whether the user has accepted the license agreement
    /// </summary>
    public bool IsLicenseAccepted
    {
        // Starts false, so the user must accept explicitly; nothing in this class gates any action
        // on it.
        get => _isLicenseAccepted;
        set => this.RaiseAndSetIfChanged(ref _isLicenseAccepted, value);
    }

    /// <summary>
    /// Gets or sets whether to show the license text
    /// </summary>
    public bool ShowLicenseText
    {
        // Starts false, so the licence text stays hidden until something sets this.
        get => _showLicenseText;
        set => this.RaiseAndSetIfChanged(ref _showLicenseText, value);
    }

    /// <summary>
    /// Gets the license text
    /// </summary>
    public string LicenseText
    {
        get => _licenseText;
        set => this.RaiseAndSetIfChanged(ref _licenseText, value);
    }
}
