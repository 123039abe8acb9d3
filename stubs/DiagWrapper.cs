// Stand-in for DockDiag.DiagWrapper, the dock library ("libdock") that talks to the dock devices.
// It reads the docks afresh from the text file named by DOCKDIAG_DOCKS (format: README.md).
namespace DockDiag
{
    public class DiagWrapper
    {
        // service tag -> fields of its line: configuration, HID path, module type, marketing name, firmware version
        private readonly Dictionary<string, string[]> _docks = new();

        private static string[]? ReadLines()
        {
            var file = Environment.GetEnvironmentVariable("DOCKDIAG_DOCKS");
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray() : null;
        }

        /// <returns>a line for each dock, "marketing name, service tag, third field"; null when the library can't answer</returns>
        public string? GetConfiguration() =>
            ReadLines() is { } lines ? string.Join("\n", lines.Select(l => l.Split('|')[0])) : null;

        public void Enumerate(string serviceTag)
        {
            var fields = ReadLines()?.Select(l => l.Split('|').Select(f => f.Trim()).ToArray())
                .FirstOrDefault(f => f.Length == 5 && f[0].Split(',').ElementAtOrDefault(1)?.Trim() == serviceTag);
            if (fields != null)
            {
                _docks[serviceTag] = fields;
            }
            else
            {
                _docks.Remove(serviceTag);
            }
        }

        public string? GetHidPath(string serviceTag) => Field(serviceTag, 1);

        public int GetModuleType(string serviceTag) => int.Parse(Field(serviceTag, 2)!);

        public string? GetMarketingName(string serviceTag) => Field(serviceTag, 3);

        public string? GetFirmwareVersion(string serviceTag) => Field(serviceTag, 4);

        private string? Field(string serviceTag, int index) =>
            _docks.TryGetValue(serviceTag, out var fields) ? fields[index] : null;
    }
}
