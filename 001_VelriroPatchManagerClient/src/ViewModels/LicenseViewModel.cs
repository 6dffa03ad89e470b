/*
 * Tracks whether the user has accepted the license and holds the license text, loaded through
 * LicenseLoader when the view model is created.
 */
using ReactiveUI;
using Velriro.PatchManager.Client.Utils;

namespace Velriro.PatchManager.Client.ViewModels
{
    public class LicenseViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts false, so acceptance must be set explicitly.
        /// </summary>
        private bool _isAccepted;
        private string _licenseText = LicenseLoader.GetLicenseText();
        public bool IsAccepted
        {
            get => _isAccepted;
            set => this.RaiseAndSetIfChanged(ref _isAccepted, value);
        }

        public string LicenseText
        {
            get => _licenseText;
            set => this.RaiseAndSetIfChanged(ref _licenseText, value);
        }
    }
}
