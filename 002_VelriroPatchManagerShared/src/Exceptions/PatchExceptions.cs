namespace Velriro.PatchManager.Shared.Exceptions;

/// <summary>
/// A patch operation failed; ErrorCode is one of Constants.ErrorCodes
/// </summary>
public class PatchException : Exception
{
    public string ErrorCode { get; }
    public string ModuleName { get; }

    public PatchException(string errorCode, string message, string moduleName, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        ModuleName = moduleName;
    }
}

/// <summary>
/// A file's hash did not match the one the manifest expects
/// </summary>
public class HashValidationException : Exception
{
    public string FilePath { get; }
    public string ModuleName { get; }

    public HashValidationException(string filePath, string moduleName)
        : base($"Hash validation failed for '{filePath}' in module {moduleName}")
    {
        FilePath = filePath;
        ModuleName = moduleName;
    }
}

/// <summary>
/// A service could not be stopped or started
/// </summary>
public class ServiceControlException : Exception
{
    public string ServiceName { get; }

    public ServiceControlException(string serviceName, string message) : base(message)
    {
        ServiceName = serviceName;
    }
}
