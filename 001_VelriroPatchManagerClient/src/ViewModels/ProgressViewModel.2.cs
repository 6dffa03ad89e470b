using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// Represents a progress step with status and details
/// </summary>
public class ProgressStep : ReactiveObject
{
    private string _name = string.Empty;
    private ProgressStatus _status = ProgressStatus.Pending;
    private string _details = string.Empty;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public ProgressStatus Status
    {
        get => _status;
        set
        {
            this.RaiseAndSetIfChanged(ref _status, value);
            this.RaisePropertyChanged(nameof(StatusIcon));
            this.RaisePropertyChanged(nameof(StatusColor));
        }
    }

    public string Details
    {
        get => _details;
        set
        {
            this.RaiseAndSetIfChanged(ref _details, value);
            this.RaisePropertyChanged(nameof(HasDetails));
        }
    }

    /// <summary>
    /// HasDetails is computed from Details, which re-raises it when it changes.
    /// </summary>
    public bool HasDetails => !string.IsNullOrEmpty(Details);

    /// <summary>
    /// StatusIcon and StatusColor depend on Status, which re-raises both when it changes.
    /// </summary>
    public string StatusIcon => Status switch
    {
        ProgressStatus.Pending => "\uE946",
        ProgressStatus.InProgress => "\uE9F3",
        ProgressStatus.Completed => "\uE73E", // Checkmark
        ProgressStatus.Failed => "\uE783",
        ProgressStatus.Warning => "\uE7BA",   // Warning triangle
        _ => "\uE946"
    };

    public string StatusColor => Status switch
    {
        ProgressStatus.Pending => "#666666",      // Neutral dark gray
        ProgressStatus.InProgress => "#0078D4",   // Blue
        ProgressStatus.Completed => "#0078D4",    // Blue
        ProgressStatus.Failed => "#D13438",      // Red
        ProgressStatus.Warning => "#FFB900",     // Yellow
        _ => "#666666"                           // Default to neutral dark gray
    };
}

/// <summary>
/// Represents a log entry for timeline display
/// </summary>
public class LogEntry : ReactiveObject
{
    public DateTime Timestamp { get; set; }
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;

    public string FormattedTimestamp => Timestamp.ToString("HH:mm:ss.fff");
    public string LevelText => Level.ToString().ToUpper();
    public string LevelColor => Level switch
    {
        LogLevel.Trace => "#666666",      // Neutral gray
        LogLevel.Debug => "#666666",      // Neutral gray
        LogLevel.Information => "#0078D4", // Blue
        LogLevel.Warning => "#FFB900",    // Yellow
        LogLevel.Error => "#D13438",      // Red
        LogLevel.Critical => "#D13438",   // Red
        _ => "#666666"                    // Default to gray
    };
}

/// <summary>
/// Represents a step progress within a module installation
/// </summary>
public class ModuleStepProgress : ReactiveObject
{
    public ModuleStepType StepType { get; set; }
    /// <summary>
    /// Name comes only from StepType, and StepType is a plain auto-property with no notification,
    /// so StepType should be set once, at construction.
    /// </summary>
    public string Name => StepType switch
    {
        ModuleStepType.StopService => "Stop Service",
        ModuleStepType.ApplyPatch => "Apply Patch",
        ModuleStepType.StartService => "Start Service",
        _ => "Unknown"
    };

    private ProgressStatus _status = ProgressStatus.Pending;
    public ProgressStatus Status
    {
        get => _status;
        set
        {
            // IsVisible, StatusIcon and StatusColor depend on the status, so each is re-announced.
            this.RaiseAndSetIfChanged(ref _status, value);
            this.RaisePropertyChanged(nameof(IsVisible));
            this.RaisePropertyChanged(nameof(StatusIcon));
            this.RaisePropertyChanged(nameof(StatusColor));
        }
    }

    private string _details = string.Empty;
    public string Details
    {
        get => _details;
        set => this.RaiseAndSetIfChanged(ref _details, value);
    }

    // Used to show/hide in UI - steps with Pending status are hidden
    public bool IsVisible => Status != ProgressStatus.Pending;

    /// <summary>
    /// Failed shows a different glyph here than ProgressStep does for the same status.
    /// </summary>
    public string StatusIcon => Status switch
    {
        ProgressStatus.Pending => "\uE946",
        ProgressStatus.InProgress => "\uE9F3",
        ProgressStatus.Completed => "\uE73E",   // Checkmark
        ProgressStatus.Failed => "\uE711",      // Cancel X
        ProgressStatus.Warning => "\uE7BA",     // Warning triangle
        _ => "\uE946"
    };

    public string StatusColor => Status switch
    {
        ProgressStatus.Pending => "#6B6B6B",     // Medium-dark neutral gray for better contrast on white & gray backgrounds
        ProgressStatus.InProgress => "#0078D4",  // Blue
        ProgressStatus.Completed => "#0078D4",   // Blue
        ProgressStatus.Failed => "#D13438",     // Red
        ProgressStatus.Warning => "#FFB900",    // Yellow
        _ => "#6B6B6B"                          // Medium-dark neutral gray for better contrast on white & gray backgrounds
    };
}

/// <summary>
/// Represents progress for a single module installation with step-by-step tracking
/// </summary>
public class ModuleProgress : ReactiveObject
{
    public ModuleProgress(string moduleName)
    {
        ModuleName = moduleName;
        // Every module starts with exactly these three steps in execution order.
        // MarkCurrentAsFailed relies on that order when it fails the first step that is not
        // completed.
        Steps = new ObservableCollection<ModuleStepProgress>
        {
            new() { StepType = ModuleStepType.StopService },
            new() { StepType = ModuleStepType.ApplyPatch },
            new() { StepType = ModuleStepType.StartService }
        };
    }

    public string ModuleName { get; }
    /// <summary>
    /// The flag changes how FilesProcessed is read. For pseudo-modules it holds a service count,
    /// not a file count.
    /// </summary>
    public bool IsPseudoModule { get; set; } = false; // True for "[Starting...]" or "[Stopping...]" modules
    public bool IsRollbackModule { get; set; } = false; // True for the "Rollback Patch" module
    private bool _isExpanded = false;
    private int _filesProcessed = 0;
    private int _directoriesProcessed = 0;
    /// <summary>
    /// This is held separately from the steps and is never reset, so once SetWarningStatus runs the
    /// module reports Warning for good.
    /// </summary>
    private ProgressStatus _warningStatus = ProgressStatus.Pending; // Global warning status
    private string _warningMessage = ""; // Warning message to display
    private string _rollbackDetailedStatus = "Rollback in progress..."; // Detailed status during rollback

    public ObservableCollection<ModuleStepProgress> Steps { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public int FilesProcessed
    {
        get => _filesProcessed;
        set
        {
            // UpdatedItemsText, HasItemsToShow and StatusSummary are all derived from this count,
            // so each must be re-raised by hand.
            this.RaiseAndSetIfChanged(ref _filesProcessed, value);
            this.RaisePropertyChanged(nameof(UpdatedItemsText));
            this.RaisePropertyChanged(nameof(HasItemsToShow));
            this.RaisePropertyChanged(nameof(StatusSummary));
        }
    }

    public int DirectoriesProcessed
    {
        get => _directoriesProcessed;
        set
        {
            this.RaiseAndSetIfChanged(ref _directoriesProcessed, value);
            this.RaisePropertyChanged(nameof(UpdatedItemsText));
            this.RaisePropertyChanged(nameof(HasItemsToShow));
            this.RaisePropertyChanged(nameof(StatusSummary));
        }
    }

    /// <summary>
    /// Example for a regular module: 3 files and 1 directory give "3 files, 1 dir". With both
    /// counts at zero the result is an empty string.
    /// </summary>
    public string UpdatedItemsText
    {
        get
        {
            // For pseudo-modules, FilesProcessed contains service count
            if (IsPseudoModule)
            {
                // DirectoriesProcessed is ignored for pseudo-modules.
                if (FilesProcessed > 0)
                {
                    var serviceText = FilesProcessed == 1 ? "service" : "services";
                    return $"{FilesProcessed} {serviceText}";
                }
                return string.Empty;
            }

            var updates = new System.Collections.Generic.List<string>();
            if (FilesProcessed > 0)
                updates.Add($"{FilesProcessed} file{(FilesProcessed != 1 ? "s" : "")}");
            if (DirectoriesProcessed > 0)
                updates.Add($"{DirectoriesProcessed} dir{(DirectoriesProcessed != 1 ? "s" : "")}");

            // Returning an empty string rather than null lets StatusSummary interpolate the result
            // without a null check.
            return updates.Count > 0 ? string.Join(", ", updates) : string.Empty;
        }
    }

    public bool HasItemsToShow => FilesProcessed > 0 || DirectoriesProcessed > 0;

    public string StatusSummary
    {
        get
        {
            // Rollback module uses detailed status
            if (IsRollbackModule)
            {
                return OverallStatus switch
                {
                    ProgressStatus.Pending => "Waiting to start...",
                    ProgressStatus.InProgress => _rollbackDetailedStatus,
                    ProgressStatus.Completed => "Rollback completed successfully",
                    ProgressStatus.Warning => _warningMessage,
                    ProgressStatus.Failed => "Rollback failed",
                    _ => "Pending"
                };
            }

            // Pseudo-modules have different status messages
            if (IsPseudoModule)
            {
                // A warned module shows its warning message here too, as in the regular switch.
                return OverallStatus switch
                {
                    ProgressStatus.Pending => "Waiting to start...",
                    ProgressStatus.InProgress => ModuleName.Contains("Starting", StringComparison.OrdinalIgnoreCase)
                        ? "Starting services..."
                        : "Stopping services...",
                    ProgressStatus.Completed => HasItemsToShow ? $"Completed - {UpdatedItemsText}" : "Completed",
                    ProgressStatus.Failed => "Operation failed",
                    ProgressStatus.Warning => _warningMessage,
                    _ => "Pending"
                };
            }

            // Regular modules with 3-step process
            return OverallStatus switch
            {
                ProgressStatus.Pending => "Waiting to start...",
                ProgressStatus.InProgress => "Installing patch...",
                ProgressStatus.Completed => HasItemsToShow ? $"Successfully completed - {UpdatedItemsText}" : "Successfully completed",
                ProgressStatus.Failed => "Installation failed",
                ProgressStatus.Warning => _warningMessage,
                _ => "Pending"
            };
        }
    }

    /// <summary>
    /// The status is computed from the steps on every read. Precedence is Warning, then any Failed
    /// step, then all Completed, then any InProgress, otherwise Pending. So a module with some
    /// steps Completed and the rest Pending reports Pending.
    /// </summary>
    public ProgressStatus OverallStatus
    {
        get
        {
            // Warning status takes highest precedence (highest-level warning for module)
            if (_warningStatus == ProgressStatus.Warning)
                return ProgressStatus.Warning;

            if (Steps.Any(s => s.Status == ProgressStatus.Failed))
                return ProgressStatus.Failed;

            // All() is true on an empty sequence, but the constructor always adds three steps, so
            // this never applies to an empty list.
            if (Steps.All(s => s.Status == ProgressStatus.Completed))
                return ProgressStatus.Completed;

            if (Steps.Any(s => s.Status == ProgressStatus.InProgress))
                return ProgressStatus.InProgress;

            return ProgressStatus.Pending;
        }
    }

    public string OverallStatusColor => OverallStatus switch
    {
        ProgressStatus.Pending => "#6B6B6B",     // Medium-dark neutral gray
        ProgressStatus.InProgress => "#0078D4",  // Blue
        ProgressStatus.Completed => "#0078D4",   // Blue
        ProgressStatus.Failed => "#D13438",     // Red
        ProgressStatus.Warning => "#FFB900",    // Yellow
        _ => "#6B6B6B"                          // Medium-dark neutral gray
    };

    public string OverallStatusIcon => OverallStatus switch
    {
        ProgressStatus.Pending => "\uE946",
        ProgressStatus.InProgress => "\uE9F3",
        ProgressStatus.Completed => "\uE73E",   // Checkmark
        ProgressStatus.Failed => "\uE711",      // Cancel X
        ProgressStatus.Warning => "\uE7BA",     // Warning triangle
        _ => "\uE946"
    };

    public string OverallStatusBackgroundColor => OverallStatus switch
    {
        ProgressStatus.Pending => "#F3F4F6",      // Light gray
        ProgressStatus.InProgress => "#DBEAFE",   // Blue background
        ProgressStatus.Completed => "#DBEAFE",    // Blue background
        ProgressStatus.Failed => "#FEE2E2",      // Red background
        ProgressStatus.Warning => "#FEF3C7",     // Yellow background
        _ => "#F3F4F6"                           // Light gray
    };

    public string OverallStatusIconColor => OverallStatus switch
    {
        ProgressStatus.Pending => "#9CA3AF",      // Gray
        ProgressStatus.InProgress => "#3B82F6",   // Blue
        ProgressStatus.Completed => "#3B82F6",    // Blue
        ProgressStatus.Failed => "#EF4444",      // Red
        ProgressStatus.Warning => "#F59E0B",     // Yellow/Amber
        _ => "#9CA3AF"                           // Gray
    };

    /// <summary>
    /// A step type that matches no step is ignored silently, and no notifications are raised.
    /// </summary>
    public void UpdateStep(ModuleStepType stepType, ProgressStatus status)
    {
        var step = Steps.FirstOrDefault(s => s.StepType == stepType);
        if (step != null)
        {
            step.Status = status;

            // Auto-expand when any step is in progress
            if (status == ProgressStatus.InProgress && !IsExpanded)
            {
                IsExpanded = true;
            }

            // Refresh overall status
            this.RaisePropertyChanged(nameof(StatusSummary));
            this.RaisePropertyChanged(nameof(OverallStatus));
            this.RaisePropertyChanged(nameof(OverallStatusColor));
            this.RaisePropertyChanged(nameof(OverallStatusIcon));
            this.RaisePropertyChanged(nameof(OverallStatusBackgroundColor));
            this.RaisePropertyChanged(nameof(OverallStatusIconColor));
        }
    }

    public ProgressStatus GetStepStatus(ModuleStepType stepType)
    {
        var step = Steps.FirstOrDefault(s => s.StepType == stepType);
        // An unknown step type reads as Pending rather than throwing.
        return step?.Status ?? ProgressStatus.Pending;
    }

    /// <summary>
    /// Mark all steps as completed when module installation finishes successfully
    /// </summary>
    public void MarkAllCompleted()
    {
        foreach (var step in Steps)
        {
            // A step that already failed keeps its Failed status, so OverallStatus stays Failed
            // even after this method runs.
            if (step.Status != ProgressStatus.Failed)
            {
                step.Status = ProgressStatus.Completed;
            }
        }

        // Collapse the module when completing successfully
        IsExpanded = false;

        // Refresh overall status
        this.RaisePropertyChanged(nameof(StatusSummary));
        this.RaisePropertyChanged(nameof(OverallStatus));
        this.RaisePropertyChanged(nameof(OverallStatusColor));
        this.RaisePropertyChanged(nameof(OverallStatusIcon));
        this.RaisePropertyChanged(nameof(OverallStatusBackgroundColor));
        this.RaisePropertyChanged(nameof(OverallStatusIconColor));
    }

    /// <summary>
    /// Mark the currently in-progress step as failed when module installation fails
    /// </summary>
    public void MarkCurrentAsFailed()
    {
        // If no step is InProgress, the first step that is not Completed is failed instead. If all
        // steps are Completed, nothing changes, but the notifications below still fire.
        var inProgressStep = Steps.FirstOrDefault(s => s.Status == ProgressStatus.InProgress);
        if (inProgressStep != null)
        {
            inProgressStep.Status = ProgressStatus.Failed;
        }
        else
        {
            // If no step is in progress, mark the first non-completed step as failed
            var nonCompletedStep = Steps.FirstOrDefault(s => s.Status != ProgressStatus.Completed);
            if (nonCompletedStep != null)
            {
                nonCompletedStep.Status = ProgressStatus.Failed;
            }
        }

        // Refresh overall status
        this.RaisePropertyChanged(nameof(StatusSummary));
        this.RaisePropertyChanged(nameof(OverallStatus));
        this.RaisePropertyChanged(nameof(OverallStatusColor));
        this.RaisePropertyChanged(nameof(OverallStatusIcon));
        this.RaisePropertyChanged(nameof(OverallStatusBackgroundColor));
        this.RaisePropertyChanged(nameof(OverallStatusIconColor));
    }

    /// <summary>
    /// Sets warning status for the entire module (highest-level warning)
    /// </summary>
    public void SetWarningStatus(string warningMessage)
    {
        // This status overrides step failures in OverallStatus, and the steps below are forced to
        // Completed, which also clears any Failed step.
        _warningStatus = ProgressStatus.Warning;
        _warningMessage = warningMessage;

        // Mark all steps as completed
        foreach (var step in Steps)
        {
            step.Status = ProgressStatus.Completed;
        }

        // Collapse the module
        IsExpanded = false;

        // Refresh overall status
        this.RaisePropertyChanged(nameof(StatusSummary));
        this.RaisePropertyChanged(nameof(OverallStatus));
        this.RaisePropertyChanged(nameof(OverallStatusColor));
        this.RaisePropertyChanged(nameof(OverallStatusIcon));
        this.RaisePropertyChanged(nameof(OverallStatusBackgroundColor));
        this.RaisePropertyChanged(nameof(OverallStatusIconColor));
    }

    /// <summary>
    /// Updates the detailed status shown during rollback operations
    /// </summary>
    public void UpdateRollbackDetailedStatus(string status)
    {
        _rollbackDetailedStatus = status;
        // Only StatusSummary uses this text, and only while a rollback module is InProgress.
        this.RaisePropertyChanged(nameof(StatusSummary));
    }

    /// <summary>
    /// WarningMessage raises no change notification, so it should be read after SetWarningStatus
    /// runs.
    /// </summary>
    public string WarningMessage => _warningMessage;

    /// <summary>
    /// Gets steps that are visible (not pending)
    /// </summary>
    public ObservableCollection<ModuleStepProgress> VisibleSteps =>
        new(Steps.Where(s => s.IsVisible));
}
