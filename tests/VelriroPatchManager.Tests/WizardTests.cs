/*
 * Drives the real wizard on Avalonia's headless platform. The assembly attribute makes this
 * class's BuildAvaloniaApp the app builder, DesktopApp supplies a desktop lifetime, and Start runs
 * the app's initialization so that MainWindow and its view model exist. Each test lays out a fresh
 * sample, sets process-wide environment variables and makes the sample patch folder the working
 * folder, where patch-config.json is read; Dispose restores the old folder. The helpers pump the
 * UI dispatcher before they look. They then find controls by type, text or bound command and
 * invoke buttons through automation peers. Navigation helpers walk from Welcome through Detection
 * and Configuration to Progress and Completion.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velriro.PatchManager.Client;
using Velriro.PatchManager.Client.Services;
using Velriro.PatchManager.Client.ViewModels;
using Velriro.PatchManager.Client.Views;
using Velriro.PatchManager.Shared.Models;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Velriro.PatchManager.Tests.WizardTests))]

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The wizard as App starts it (MainWindow, MainWindowViewModel, the view locator), headless, on a
/// sample laid out as stubs/start.sh does. The test host has no patch data appended, so the
/// configuration comes from the sample's patch-config.json in the working folder.
/// </summary>
public sealed class WizardTests : IDisposable
{
    private readonly string _run = Directory.CreateTempSubdirectory("wizard-").FullName;
    /// <summary>
    /// The working folder is saved before the constructor changes it, so Dispose can put it back.
    /// </summary>
    private readonly string _cwd = Directory.GetCurrentDirectory();

    public WizardTests()
    {
        foreach (var (name, value) in Installer.SetUpSample(_run))
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // The working folder is process-wide, so it stays changed until Dispose restores it.
        Directory.SetCurrentDirectory(Installer.SamplePatch);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_cwd);
        Directory.Delete(_run, true);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();

    /// <summary>The program's App with the desktop lifetime it looks for, which is never started here.</summary>
    public sealed class DesktopApp : App
    {
        public override void RegisterServices()
        {
            // The lifetime is assigned before base.RegisterServices, so App sees a desktop
            // lifetime. With OnExplicitShutdown, closing a window does not end the application
            // shared by the tests.
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            base.RegisterServices();
        }
    }

    [AvaloniaFact]
    public void Welcome_ShowsAndTogglesTheLicenceAndOpensNextOnlyAfterIAgree()
    {
        var (window, wizard) = Start();
        var welcome = Single<WelcomeView>(window);
        var licence = welcome.FindControl<TextBlock>("LicenseTextBlock")!;
        // The licence text sits inside a ScrollViewer whose visibility the View Terms button
        // toggles.
        var terms = licence.FindLogicalAncestorOfType<ScrollViewer>()!;

        Assert.Equal("END-USER LICENSE AGREEMENT", ((Run)licence.Inlines![0]).Text);
        Assert.False(terms.IsVisible);
        Click(Button(window, "View Terms"));
        Assert.True(terms.IsVisible);
        Assert.False(NextButton(window, wizard).IsEffectivelyEnabled);

        // The checkbox is ticked on the control itself, so acceptance has to reach the view model
        // through the view's binding before Next can be clicked.
        Single<CheckBox>(welcome).IsChecked = true;
        Click(NextButton(window, wizard));

        Assert.IsType<ModuleDetectionViewModel>(wizard.CurrentView);
    }

    [AvaloniaFact]
    public async Task Detection_ListsTheModuleWithVersionAndCompatibilityAndOpensNextOnlyWhenCompatible()
    {
        var (window, wizard) = Start();
        await Next(window, wizard);

        // Row texts in visual order: a status icon, the module name, the version, the
        // compatibility text and a second icon.
        Assert.Equal(["\uE73E", "FTK", "Version 8.5.5.0", "Module is compatible with this patch", "\uE73E"], ModuleRow(window));
        Assert.True(NextButton(window, wizard).IsEffectivelyEnabled);

        // The key is rewritten with an older version. Going back and then forward makes Detection
        // scan again and pick up the change.
        File.WriteAllText(Path.Combine(_run, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Velriro", "FTK", "values.json"),
            $$"""{ "InstallDir": "{{Path.Combine(_run, "install", "FTK")}}", "Version": "8.4.0.0" }""");
        Click(CommandButton(window, wizard.GoBackCommand));
        await Next(window, wizard);

        Assert.Equal("Version 8.4.0.0", ModuleRow(window)[2]);
        Assert.False(((ModuleDetectionViewModel)wizard.CurrentView).HasCompatibleModules);
        Assert.False(NextButton(window, wizard).IsEffectivelyEnabled);
    }

    /// <summary>A configuration given while the page's own first scan runs is scanned after that scan.</summary>
    [AvaloniaFact]
    public async Task Detection_ScansAConfigurationGivenDuringTheFirstScanAfterIt()
    {
        var (window, wizard) = Start();
        ((WelcomeViewModel)wizard.CurrentView).IsLicenseAccepted = true;
        // The flag is set by hand and Next is clicked without waiting, so the page's first scan is
        // most likely still running when the configuration arrives.
        Click(NextButton(window, wizard));
        var detection = Assert.IsType<ModuleDetectionViewModel>(wizard.CurrentView);

        await detection.UpdateConfigurationAsync(JsonSerializer.Deserialize<PatchConfiguration>(
            File.ReadAllText("patch-config.json"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);

        // An exact list of one row's texts means the two scans did not leave duplicate rows.
        Assert.Equal(["\uE73E", "FTK", "Version 8.5.5.0", "Module is compatible with this patch", "\uE73E"], ModuleRow(window));
    }

    [AvaloniaFact]
    public async Task Configuration_ShowsFreeSpaceAndRefusesAnEmptyOrRelativeBackupPathWithItsMessage()
    {
        var (window, wizard) = await ToConfiguration();
        var path = Single<TextBox>(Single<ConfigurationView>(window));

        // Text is set on the control, and Texts pumps the dispatcher, so the validation message is
        // shown before it is read.
        path.Text = "";
        Assert.Contains("Backup location is required. Please specify a valid backup path.", Texts(window));
        Assert.False(NextButton(window, wizard).IsEffectivelyEnabled);

        path.Text = "relative/backup";
        Assert.Contains("Invalid backup path. Please enter a valid path with drive letter.", Texts(window));
        Assert.False(NextButton(window, wizard).IsEffectivelyEnabled);

        path.Text = Path.Combine(_run, "backup");
        // An absent "0.0 B" means free space was read for the existing run folder.
        Assert.DoesNotContain("0.0 B", Texts(window));
        Assert.Equal("Apply Patch", wizard.NextButtonText);
        Assert.True(NextButton(window, wizard).IsEffectivelyEnabled);
    }

    /// <summary>
    /// A patch run reads the data appended to the executable, which the test host lacks, so here it
    /// ends at once with that failure; IsCompleted, the run's state that the footer and the close
    /// check follow, then stands for a run still going.
    /// </summary>
    [AvaloniaFact]
    public async Task Progress_ShowsTheRunAndWhileItRunsOffersCancelAndAsksBeforeClosing()
    {
        var (window, wizard) = await ToConfiguration();
        // Next on Configuration starts the run, which fails at once here.
        await Next(window, wizard);
        var progress = Assert.IsType<ProgressViewModel>(wizard.CurrentView);

        Assert.Contains("Installation Failed", Texts(window));
        Assert.Contains(Texts(window), text => text.StartsWith("Patch operation failed: Patch data not found in executable"));
        var cancel = CommandButton(window, wizard.CancelCommand);
        Assert.False(cancel.IsVisible);

        // Resetting IsCompleted puts the page back into the running state. wizard.Progress then
        // mirrors OverallProgress (40), Cancel shows and Next is disabled.
        progress.IsCompleted = false;
        progress.OverallProgress = 40;
        progress.Steps[1].Status = ProgressStatus.InProgress;
        Assert.Equal(40, wizard.Progress);
        Assert.True(cancel.IsVisible);
        Assert.False(NextButton(window, wizard).IsEffectivelyEnabled);
        Assert.Contains("\uE9F3", Texts(window));

        window.Close();
        // While the run is going, closing the window opens an owned confirmation window. Choosing
        // to continue keeps the main window open.
        Click(Button(window.OwnedWindows.Single(), "Continue Installing"));
        Assert.True(window.IsVisible);

        progress.IsCompleted = true;
        Assert.False(cancel.IsVisible);
        Assert.True(NextButton(window, wizard).IsEffectivelyEnabled);
    }

    /// <summary>
    /// The run above ends without a PatchResult and before any backup, so the page shows the result
    /// the wizard builds then, without a backup.
    /// </summary>
    [AvaloniaFact]
    public async Task Completion_ShowsTheResultWithoutABackupAfterARunThatMadeNone()
    {
        var (window, completion) = await ToCompletion();

        var texts = Texts(window);
        Assert.Contains("Installation Failed!", texts);
        Assert.Contains(completion.InstallationTime, texts);
        Assert.DoesNotContain(Path.Combine(_run, "backup"), texts);
        Assert.Contains(completion.LogFolderLocation, texts);
    }

    [AvaloniaFact]
    public async Task Completion_ShowsAResultSetWhileItIsShownAndCopiesItsLocations()
    {
        var (window, completion) = await ToCompletion();
        var end = DateTime.Now;

        // 307 seconds between StartTime and EndTime is 5 minutes 7 seconds, shown as "5m 7s".
        completion.SetResult(new PatchResult { IsSuccess = true, StartTime = end.AddSeconds(-307), EndTime = end,
            BackupInfo = new BackupInfo { BackupLocation = Path.Combine(_run, "backup") } });

        var texts = Texts(window);
        Assert.Contains("Installation Complete!", texts);
        Assert.Contains("5m 7s", texts);
        Assert.Contains(Path.Combine(_run, "backup"), texts);
        foreach (var (command, expected) in new[]
                 { (completion.CopyBackupLocationCommand, Path.Combine(_run, "backup")), (completion.CopyLogLocationCommand, completion.LogFolderLocation) })
        {
            Click(CommandButton(window, command));
            // The short delay gives the copy command time to reach the clipboard before it is read
            // back.
            await Task.Delay(100);
            Assert.Equal(expected, await window.Clipboard!.GetTextAsync());
        }
    }

    [AvaloniaFact]
    public async Task Dialogs_OpenThroughTheirServicesAndReturnTheAnswer()
    {
        var (window, _) = Start();

        // Each dialog task is started first and finishes only once a button in its window is
        // clicked. Its awaited value is the answer.
        var retry = new ServiceOperationDialogService().ShowServiceOperationFailureDialogAsync("SampleModuleService", "Stop", "Cannot stop");
        Click(Button(window.OwnedWindows.OfType<ServiceOperationDialog>().Single(), "Retry"));
        Assert.True(await retry);

        var fileInUse = new FileInUseDialogService().ShowFileInUseDialogAsync("/opt/FTK/ftk.dll", 1, 3, "locked");
        Click(Button(window.OwnedWindows.OfType<FileInUseDialog>().Single(), "Cancel"));
        Assert.False(await fileInUse);

        var rollback = new RollbackDialogService().ShowRollbackConfirmationAsync("EP", ["FTK"], "EP failed");
        Click(Button(window.OwnedWindows.OfType<RollbackDialog>().Single(), "Keep Successful Patches"));
        Assert.False(await rollback);
    }

    private static (MainWindow Window, MainWindowViewModel Wizard) Start()
    {
        // The lifetime is never started, so framework initialization is run by hand. After that,
        // the lifetime's MainWindow holds the wizard's window.
        Application.Current!.OnFrameworkInitializationCompleted();
        var window = (MainWindow)((IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime!).MainWindow!;
        window.Show();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    /// <summary>Agrees on Welcome, waits for the scan on Detection, then clicks Next.</summary>
    private static async Task Next(Window window, MainWindowViewModel wizard)
    {
        if (wizard.CurrentView is WelcomeViewModel welcome)
        {
            welcome.IsLicenseAccepted = true;
        }

        Click(NextButton(window, wizard));
        // The loop polls every 50 ms while Detection is scanning and has no timeout, so a scan
        // that never ends blocks the test.
        while (wizard.CurrentView is ModuleDetectionViewModel { IsScanning: true })
        {
            await Task.Delay(50);
        }
    }

    private async Task<(MainWindow, MainWindowViewModel)> ToConfiguration()
    {
        var (window, wizard) = Start();
        await Next(window, wizard);
        await Next(window, wizard);
        Single<TextBox>(Single<ConfigurationView>(window)).Text = Path.Combine(_run, "backup");
        return (window, wizard);
    }

    private async Task<(MainWindow, CompletionViewModel)> ToCompletion()
    {
        var (window, wizard) = await ToConfiguration();
        await Next(window, wizard);
        // The first Next starts the run on Progress, which fails at once. The second Next goes to
        // Completion.
        await Next(window, wizard);
        return (window, Assert.IsType<CompletionViewModel>(wizard.CurrentView));
    }

    private static void Click(Button button)
    {
        // Pending jobs run before the click so bindings have reached the button, and again after
        // it so the command's effects are visible.
        Dispatcher.UIThread.RunJobs();
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    private static Button NextButton(Window window, MainWindowViewModel wizard) => CommandButton(window, wizard.GoNextCommand);

    private static Button CommandButton(Window window, System.Windows.Input.ICommand command) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command);

    private static Button Button(Window window, string text)
    {
        Dispatcher.UIThread.RunJobs();
        // A button matches by its string content or by any TextBlock inside it, so templated
        // buttons are found by their visible text too.
        return window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == text
            || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
    }

    private static T Single<T>(Visual visual) where T : Visual
    {
        Dispatcher.UIThread.RunJobs();
        return visual.GetVisualDescendants().OfType<T>().Single();
    }

    /// <summary>The texts shown, once layout has run.</summary>
    private static List<string> Texts(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // Only TextBlocks that are effectively visible and have text are listed, so hidden panels
        // do not add texts.
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Text != null).Select(t => t.Text!).ToList();
    }

    private static List<string?> ModuleRow(Window window)
    {
        // Texts is called only for its dispatcher pump and layout pass, and its result is
        // discarded. Rows are picked by their ModuleInfoViewModel data context, and their texts
        // may be null.
        Texts(window);
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.DataContext is ModuleInfoViewModel).Select(t => t.Text).ToList();
    }
}
