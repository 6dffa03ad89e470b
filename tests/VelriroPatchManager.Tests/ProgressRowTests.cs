/*
 * Checks the Progress page's view-model rows. A module row and a pseudo-module row both take a
 * warning text as their summary. Step rows raise PropertyChanged for the properties that depend on
 * Status and Details. Each notified value is read back through reflection at the moment the notice
 * fires.
 */
using System.ComponentModel;
using Velriro.PatchManager.Client.ViewModels;
using Xunit;

namespace Velriro.PatchManager.Tests;

/// <summary>The Progress page's rows: what each one announces to the view when it changes.</summary>
public sealed class ProgressRowTests
{
    [Fact]
    public void ModuleRow_WithAWarning_ShowsTheWarningAsItsSummary()
    {
        var module = new ModuleProgress("FTK");
        // IsPseudoModule is set so that the summary rule is checked for both kinds of row.
        var services = new ModuleProgress("Starting Services") { IsPseudoModule = true };

        module.SetWarningStatus("Patched, but SampleModuleService needs a manual start");
        services.SetWarningStatus("SampleModuleService did not start");

        Assert.Equal("Patched, but SampleModuleService needs a manual start", module.StatusSummary);
        Assert.Equal("SampleModuleService did not start", services.StatusSummary);
    }

    [Fact]
    public void StepRows_AnnounceWhatFollowsTheirStatusAndDetails()
    {
        var moduleStep = new ModuleStepProgress { StepType = ModuleStepType.ApplyPatch };
        var step = new ProgressStep { Name = "Creating backup" };
        var moduleStepSeen = Announced(moduleStep);
        var stepSeen = Announced(step);

        moduleStep.Status = ProgressStatus.InProgress;
        step.Details = "12 files backed up";

        // Each key exists only if changing Status raised a notice with that name. If no notice was
        // raised, the indexer throws KeyNotFoundException and the test fails.
        Assert.Equal(true, moduleStepSeen[nameof(ModuleStepProgress.IsVisible)]);
        Assert.Equal("\uE9F3", moduleStepSeen[nameof(ModuleStepProgress.StatusIcon)]);
        Assert.Equal("#0078D4", moduleStepSeen[nameof(ModuleStepProgress.StatusColor)]);
        Assert.Equal(true, stepSeen[nameof(ProgressStep.HasDetails)]);
    }

    /// <summary>Each property the row announces, with the value a binding reads at that moment.</summary>
    private static Dictionary<string, object?> Announced(INotifyPropertyChanged row)
    {
        var seen = new Dictionary<string, object?>();
        // The value is read inside the handler, so it is what a binding would see at that notice.
        // A later notice with the same name overwrites the entry.
        row.PropertyChanged += (_, e) => seen[e.PropertyName!] = row.GetType().GetProperty(e.PropertyName!)!.GetValue(row);
        return seen;
    }
}
