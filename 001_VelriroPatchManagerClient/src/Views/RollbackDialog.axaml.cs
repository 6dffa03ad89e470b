/*
 * Confirms a rollback as a window result: on activation it subscribes to the view model's two
 * commands, closing with true for rollback or false for keep.
 */
using System.Reactive.Linq;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Velriro.PatchManager.Client.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Velriro.PatchManager.Client.Views;

public partial class RollbackDialog : ReactiveWindow<RollbackDialogViewModel>
{
    public RollbackDialog()
    {
        InitializeComponent();

        // Close the dialog with the user's choice when either command runs
        this.WhenActivated(disposables =>
        {
            // With no view model at activation, nothing is subscribed and neither command closes
            // the window.
            if (ViewModel != null)
            {
                // DisposeWith ends these subscriptions on deactivation.
                ViewModel.RollbackCommand
                    .Subscribe(_ => this.Close(true))
                    .DisposeWith(disposables);

                ViewModel.KeepCommand
                    .Subscribe(_ => this.Close(false))
                    .DisposeWith(disposables);
            }
        });
    }
}
