/*
 * Shows a modal window that closes with true when the view model's retry command runs and false
 * when its cancel command runs, so the caller can read that choice as the dialog result.
 */
using System;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Velriro.PatchManager.Client.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
namespace Velriro.PatchManager.Client.Views {
    public partial class FileInUseDialog : ReactiveWindow<FileInUseDialogViewModel> {
        public FileInUseDialog() {
            this.InitializeComponent();

            // Subscriptions are tied to activation and disposed on deactivation; with no view
            // model at that moment, neither command closes the window.
            this.WhenActivated(disposables => {
                if (ViewModel != null) {
                    ViewModel.RetryCommand
                        .Subscribe(_ => Close(true))
                        .DisposeWith(disposables);

                    ViewModel.CancelCommand
                        .Subscribe(_ => Close(false))
                        .DisposeWith(disposables);
                }
            });
        }
    }
}
