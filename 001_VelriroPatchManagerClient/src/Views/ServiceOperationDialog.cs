/*
 * Closes the dialog with a result of true when the view model's retry command fires and false when
 * its cancel command fires, disposing both subscriptions when the window deactivates.
 */
using System;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Velriro.PatchManager.Client.ViewModels;
using System.Reactive.Disposables;

namespace Velriro.PatchManager.Client.Views
{
    public partial class ServiceOperationDialog : ReactiveWindow<ServiceOperationDialogViewModel>
    {
        public ServiceOperationDialog()
        {
            InitializeComponent();

            // Wire up command handling when ViewModel is set
            this.WhenActivated(disposables =>
            {
                // ViewModel is read once per activation, so a view model assigned after the window
                // activates gets no close subscriptions.
                if (ViewModel != null)
                {
                    // The argument to Close becomes the dialog result the caller awaits.
                    ViewModel.RetryCommand.Subscribe(_ => Close(true)).DisposeWith(disposables);
                    ViewModel.CancelCommand.Subscribe(_ => Close(false)).DisposeWith(disposables);
                }
            });
        }
    }
}
