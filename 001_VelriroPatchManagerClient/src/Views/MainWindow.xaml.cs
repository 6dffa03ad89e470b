using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Velriro.PatchManager.Client.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Velriro.PatchManager.Client.Views
{
    public partial class MainWindow : Window
    {
        private bool _bypassClosingCheck = false;

        public MainWindow()
        {
            InitializeComponent();
            SetupWindowSizing();
        }

        /// <summary>
        /// OnClosing cannot await, so e.Cancel must be set before the first await; once the method
        /// yields, the close has already been decided. The real close is done later by a second
        /// Close() call.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            // Checked first, so a close the user has already confirmed skips the progress test,
            // even though IsCompleted is still false after Cancel().
            if (_bypassClosingCheck)
            {
                // User has already confirmed, proceed with normal closing
                base.OnClosing(e);
                return;
            }

            // Check if we're in the installation phase (ProgressViewModel)
            if (DataContext is MainWindowViewModel viewModel &&
                viewModel.CurrentView is ProgressViewModel progressVM)
            {
                // If installation is still in progress, show confirmation dialog
                if (!progressVM.IsCompleted)
                {
                    // Cancel the window close immediately
                    e.Cancel = true;

                    // Show confirmation dialog
                    bool shouldClose = await ShowCloseConfirmationDialog();

                    // Setting the flag before Close() matters: Close() raises OnClosing again, and
                    // without the flag that call would find the install still incomplete and show
                    // the dialog a second time.
                    if (shouldClose)
                    {
                        // User confirmed - cancel installation and allow close
                        progressVM.Cancel();

                        // Set flag to bypass check on next OnClosing call
                        _bypassClosingCheck = true;

                        // Now close the window
                        Close();
                    }
                    // If shouldClose is false, do nothing - window stays open

                    return;
                }
            }

            // Normal closing - allow the window to close
            base.OnClosing(e);
        }

        private async Task<bool> ShowCloseConfirmationDialog()
        {
            var dialog = new Window
            {
                Title = "Close Patch Installer?",
                Width = 500,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                SystemDecorations = SystemDecorations.BorderOnly,
                ShowInTaskbar = false
            };

            // Defaults to false so any dismissal that isn't "Close Anyway" counts as "keep
            // installing".
            bool result = false;

            var contentPanel = new StackPanel
            {
                Margin = new Thickness(24)
            };

            // Warning icon and title
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(0, 0, 0, 16)
            };

            var warningIcon = new TextBlock
            {
                Text = "\uE7BA", // Warning icon
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 32,
                Foreground = Brushes.Orange,
                VerticalAlignment = VerticalAlignment.Center
            };

            var titleText = new TextBlock
            {
                Text = "Close Patch Installer?",
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.DemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            headerPanel.Children.Add(warningIcon);
            headerPanel.Children.Add(titleText);

            // Message
            var messageText = new TextBlock
            {
                Text = "Closing the installer while patches are being applied may leave your system in an inconsistent state and could cause data corruption.\n\nAre you sure you want to close?",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 24),
                LineHeight = 20
            };

            // Buttons
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 12
            };

            // IsDefault puts Enter on the non-destructive choice, so pressing Enter never aborts a
            // running install.
            var cancelButton = new Button
            {
                Content = "Continue Installing",
                Padding = new Thickness(20, 10),
                FontWeight = Avalonia.Media.FontWeight.DemiBold,
                Background = Brushes.DodgerBlue,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                IsDefault = true
            };

            var closeButton = new Button
            {
                Content = "Close Anyway",
                Padding = new Thickness(20, 10),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                CornerRadius = new CornerRadius(6)
            };

            cancelButton.Click += (s, e) =>
            {
                result = false;
                dialog.Close();
            };

            closeButton.Click += (s, e) =>
            {
                result = true;
                dialog.Close();
            };

            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(closeButton);

            contentPanel.Children.Add(headerPanel);
            contentPanel.Children.Add(messageText);
            contentPanel.Children.Add(buttonPanel);

            dialog.Content = contentPanel;

            // The dialog is modal to this window, and result is only read after it closes. Closing
            // the dialog by any means other than the two buttons leaves result false, so the
            // installer keeps running.
            await dialog.ShowDialog(this);

            return result;
        }

        /// <summary>
        /// Runs from the constructor and again from OnLoaded. It only sets Width and Height, so it
        /// is safe to repeat. The XAML MinWidth 900 and MinHeight 600 still apply on top of these
        /// values.
        /// </summary>
        private void SetupWindowSizing()
        {
            // Always start in normal windowed mode (never maximized or fullscreen)
            WindowState = WindowState.Normal;

            // Set reasonable default size - bigger than minimum but still fits most screens
            var screen = Screens.Primary;

            if (screen is not null)
            {
                var workingArea = screen.WorkingArea;
                
                // Use a more reasonable default size based on screen dimensions
                // Target 70% of screen width and 75% of screen height for better visibility
                var targetWidth = workingArea.Width * 0.7;  // 70% of screen width
                // Worked example for a 1920x1040 working area: target 1344x780, capped to 900x600,
                // then raised to at least 800x550, giving 900x600. For a 1024x700 area: target
                // 716.8x525, raised to 800x550, which still fits under 924x600.
                var targetHeight = workingArea.Height * 0.75; // 75% of screen height
                
                // Apply reasonable limits - use minimum 800x550 as the default size
                // For large screens, cap at 900x600 to keep it manageable
                // For smaller screens, use the calculated percentage-based sizing
                var maxReasonableWidth = Math.Min(900, targetWidth);
                var maxReasonableHeight = Math.Min(600, targetHeight);
                
                // The floor is applied after the cap, so on a small screen the floor wins here.
                // Only the margin check below can bring the size back under the screen.
                Width = Math.Max(maxReasonableWidth, 800);
                Height = Math.Max(maxReasonableHeight, 550);
                
                // Ensure window fits on screen with margins
                if (Width >= workingArea.Width - 100)
                {
                    // Keeps 100 px of slack per axis. On a screen narrower than 100 px this goes
                    // negative or zero; nothing here guards that.
                    Width = workingArea.Width - 100;
                }
                if (Height >= workingArea.Height - 100)
                {
                    Height = workingArea.Height - 100;
                }
                
                // Ensure absolute maximum size doesn't exceed 1000x750 (slightly bigger than typical 900x600 default)
                Width = Math.Min(Width, 1000);
                // The final caps of 1000x750 only matter when the margin step left a larger value,
                // and the steps above already keep the size at or below 900x600.
                Height = Math.Min(Height, 750);
            }
            else
            {
                // Fallback with better default size
                Width = 900;
                // Used when no primary screen is reported, for example before any display is
                // known.
                Height = 600;
            }
        }

        /// <summary>
        /// Re-applied here because the XAML attributes and the constructor could be overridden
        /// before load. The order matters: decorations and resizability are set before any size
        /// correction.
        /// </summary>
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Always ensure we're in normal windowed mode (never maximized or fullscreen)
            WindowState = WindowState.Normal;

            // Center the window on screen after it's loaded
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Ensure resizable
            CanResize = true;

            // IMPORTANT: Ensure system decorations (minimize/maximize/close buttons) are always visible
            SystemDecorations = SystemDecorations.Full;

            // Fine-tune window size after seeing actual screen dimensions
            var screen = Screens.Primary;

            if (screen is not null)
            {
                var workingArea = screen.WorkingArea;
                // Only adjust if the window is too close to screen size (not ideal)
                if (Width >= workingArea.Width * 0.9 || Height >= workingArea.Height * 0.9)
                {
                    // A window at 90% or more of the working area on either axis is recomputed
                    // with the same rules used in the constructor.
                    SetupWindowSizing(); // Recalculate with more conservative settings
                }

                // Ensure window is positioned correctly on screen (prevent off-screen positioning)
                var position = Position;
                // Setting WindowStartupLocation after the window is shown does not move it by
                // itself, so the position is also set to the centre of the working area.
                if (position.X < workingArea.X || position.Y < workingArea.Y ||
                    position.X + Width > workingArea.Right || position.Y + Height > workingArea.Bottom)
                {
                    // Force recentering to ensure it's visible
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    Position = workingArea.CenterRect(new PixelRect(PixelSize.FromSize(new Size(Width, Height), screen.Scaling))).Position;
                }
            }
        }
    }
}
