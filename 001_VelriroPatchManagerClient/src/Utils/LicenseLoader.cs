using System;
using System.IO;

namespace Velriro.PatchManager.Client.Utils;

/// <summary>
/// Utility class for loading license text from embedded resources
/// </summary>
public static class LicenseLoader
{
    /// <summary>
    /// Manifest resource names are the default namespace plus the folder path with dots; moving or
    /// renaming the file changes this name and triggers the fallback.
    /// </summary>
    private const string ResourceName = "Velriro.PatchManager.Client.Assets.license_eula.txt";
    
    /// <summary>
    /// Gets the full license text from the embedded resource
    /// </summary>
    public static string GetLicenseText()
    {
        // Never throws: a missing resource or any read failure returns the fallback text, so
        // callers always get a non-null string.
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            
            using var stream = assembly.GetManifestResourceStream(ResourceName);
            // GetManifestResourceStream returns null rather than throwing when no resource has
            // this name.
            if (stream == null)
            {
                return GetFallbackLicenseText();
            }
            
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return GetFallbackLicenseText();
        }
    }
    
    /// <summary>
    /// Gets a fallback license text if the embedded resource cannot be loaded
    /// </summary>
    private static string GetFallbackLicenseText()
    {
        return "ERROR: Unable to load license agreement. Please contact support.";
    }
}
