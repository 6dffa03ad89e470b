using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Velriro.PatchManager.Client.ViewModels;

namespace Velriro.PatchManager.Client
{
    /// <summary>
    /// Shows each page view model with its view: Velriro.PatchManager.Client.ViewModels.XViewModel
    /// is shown by Velriro.PatchManager.Client.Views.XView.
    /// </summary>
    public sealed class ViewLocator : IDataTemplate
    {
        public Control? Build(object? data) => (Control)Activator.CreateInstance(GetViewType(data!)!)!;

        public bool Match(object? data) => data is ViewModelBase && GetViewType(data) != null;

        private static Type? GetViewType(object data) =>
            Type.GetType(data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View"));
    }
}
