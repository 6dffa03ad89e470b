// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// program only where the build is not on Windows. Keys are folders under the folder that the
// REGISTRY_STUB_ROOT environment variable names (HKEY_LOCAL_MACHINE is its subfolder), key names
// match case-insensitively, and a key's values are kept in values.json in its folder.
using System.Text.Json;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        String = 1,
        DWord = 4
    }

    public static class Registry
    {
        public static RegistryKey LocalMachine => new(Path.Combine(Root, "HKEY_LOCAL_MACHINE"), writable: false);

        private static string Root => Environment.GetEnvironmentVariable("REGISTRY_STUB_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry-stub");
    }

    public sealed class RegistryKey : IDisposable
    {
        private const string ValuesFile = "values.json";
        private readonly string _folder;
        private readonly bool _writable;

        internal RegistryKey(string folder, bool writable)
        {
            _folder = folder;
            _writable = writable;
        }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            var folder = _folder;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                folder = Directory.Exists(folder)
                    ? Directory.EnumerateDirectories(folder)
                        .FirstOrDefault(sub => string.Equals(Path.GetFileName(sub), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (folder == null)
                {
                    return null;
                }
            }

            return new RegistryKey(folder, writable);
        }

        public object? GetValue(string name)
        {
            var value = ReadValues().FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetInt32(),
                _ => null
            };
        }

        public string[] GetValueNames() => ReadValues().Keys.ToArray();

        public string[] GetSubKeyNames() => Directory.EnumerateDirectories(_folder).Select(Path.GetFileName).ToArray()!;

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }

            var values = ReadValues();
            var existing = values.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            values[existing ?? name] = valueKind == RegistryValueKind.DWord
                ? JsonSerializer.SerializeToElement(Convert.ToInt32(value))
                : JsonSerializer.SerializeToElement(value.ToString());
            File.WriteAllText(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }

        public void Dispose()
        {
        }

        private Dictionary<string, JsonElement> ReadValues()
        {
            var path = Path.Combine(_folder, ValuesFile);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }
}
