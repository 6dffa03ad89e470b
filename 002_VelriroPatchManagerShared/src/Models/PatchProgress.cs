namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// A progress report of the patch engine
/// </summary>
public sealed record PatchProgress(string Message, int PercentComplete, string? CurrentOperation, string? CurrentFile,
    string? ModuleName, string? Details)
{
    public static PatchProgress Create(string message, int percent) => new(message, percent, null, null, null, null);
}
