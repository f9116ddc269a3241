// Stand-in for Hardware.Info (a device library, not served here): only the lists and refresh calls
// ZentaNex's licensing reads, filled from what Linux exposes (/proc/cpuinfo, /sys/class/net).
// Like the library, each list is empty until its refresh call fills it; the motherboard and drive
// lists have no refresh call among the callers, so they stay empty.
namespace Hardware.Info;

public interface IHardwareInfo
{
    List<CPU> CpuList { get; }
    List<Motherboard> MotherboardList { get; }
    List<Drive> DriveList { get; }
    List<NetworkAdapter> NetworkAdapterList { get; }

    void RefreshCPUList(bool includePercentProcessorTime, int millisecondsDelayBetweenTwoMeasurements, bool includeCoreList);

    void RefreshNetworkAdapterList(bool includeBytesPerSec, bool includeNetworkAdapterConfiguration, int millisecondsDelayBetweenTwoMeasurements);
}

public class CPU
{
    /// <summary>
    /// The processor's identity: its serial number where the system gives one, else its vendor,
    /// family, model and stepping (x86) or implementer, variant, part and revision (Arm).
    /// </summary>
    public string ProcessorId { get; set; } = string.Empty;
}

public class Motherboard
{
    public string SerialNumber { get; set; } = string.Empty;
}

public class Drive
{
    public string SerialNumber { get; set; } = string.Empty;
}

public class NetworkAdapter
{
    public string MACAddress { get; set; } = string.Empty;
}

public class HardwareInfo : IHardwareInfo
{
    private static readonly string[] IdentityFields =
        ["vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU variant", "CPU part", "CPU revision"];

    public List<CPU> CpuList { get; private set; } = new();
    public List<Motherboard> MotherboardList { get; private set; } = new();
    public List<Drive> DriveList { get; private set; } = new();
    public List<NetworkAdapter> NetworkAdapterList { get; private set; } = new();

    /// <summary>One entry per physical processor package listed in /proc/cpuinfo.</summary>
    public void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500, bool includeCoreList = true)
    {
        var cpus = new List<CPU>();
        var packages = new HashSet<string>(StringComparer.Ordinal);
        var serial = string.Empty;

        foreach (var block in ReadCpuInfoBlocks())
        {
            if (block.TryGetValue("Serial", out var found))
                serial = found;
            if (!block.ContainsKey("processor"))
                continue;
            // Cores of one package share its physical id; a system without one has one package.
            if (!packages.Add(block.GetValueOrDefault("physical id", "0")))
                continue;
            cpus.Add(new CPU
            {
                ProcessorId = string.Join("-", IdentityFields.Where(block.ContainsKey).Select(field => block[field]))
            });
        }

        // Some systems (Arm boards) give the serial once, after the processors.
        if (serial.Length > 0)
            foreach (var cpu in cpus)
                cpu.ProcessorId = serial;

        CpuList = cpus;
    }

    /// <summary>Every network interface but loopback, with its hardware address.</summary>
    public void RefreshNetworkAdapterList(bool includeBytesPerSec = true, bool includeNetworkAdapterConfiguration = true, int millisecondsDelayBetweenTwoMeasurements = 1000)
    {
        var adapters = new List<NetworkAdapter>();
        const string netRoot = "/sys/class/net";
        if (Directory.Exists(netRoot))
        {
            foreach (var interfaceDirectory in Directory.GetDirectories(netRoot).Order(StringComparer.Ordinal))
            {
                // ARPHRD_LOOPBACK
                if (ReadLine(Path.Combine(interfaceDirectory, "type")) == "772")
                    continue;
                var address = ReadLine(Path.Combine(interfaceDirectory, "address"));
                if (string.IsNullOrEmpty(address) || address.All(ch => ch is '0' or ':'))
                    continue;
                adapters.Add(new NetworkAdapter { MACAddress = address.ToUpperInvariant() });
            }
        }

        NetworkAdapterList = adapters;
    }

    private static IEnumerable<Dictionary<string, string>> ReadCpuInfoBlocks()
    {
        const string cpuInfo = "/proc/cpuinfo";
        if (!File.Exists(cpuInfo))
            yield break;

        var block = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(cpuInfo).Append(string.Empty))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                if (block.Count > 0)
                    yield return block;
                block = new Dictionary<string, string>(StringComparer.Ordinal);
                continue;
            }
            block[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
    }

    private static string? ReadLine(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }
}
