using ReactiveUI;

namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// Base class for all view models in the application
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
