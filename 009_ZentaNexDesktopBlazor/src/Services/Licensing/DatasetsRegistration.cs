/*
 * Collects this machine's hardware identifiers on a thread-pool task and packs them into a
 * RegistrationInformation with an empty license key, the personal product name and the given
 * major.minor version. Each identifier goes through ReadHardwareValues, which returns a sorted,
 * order-independent string or a fixed fallback name. Cancellation is checked before the hardware
 * object is created and before each field is read.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Xml;
using Ixvoria.Renbetra.Model.Utility;
using Hardware.Info;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services.Licensing;

internal static class DatasetsRegistration
{
    internal static Task<RegistrationInformation> ReadAsync(Version version, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            IHardwareInfo hardware = new HardwareInfo();

            // Trims each value, strips characters XML cannot hold, drops empty and duplicate
            // values, then sorts ordinally and joins with "|". For example, {" B1 ", "A2", "B1"}
            // becomes "A2|B1". An exception or an empty result returns the fallback, but a
            // cancellation thrown at the top of the function is not caught.
            string ReadHardwareValues(Action refresh, Func<IEnumerable<string>> getValues, string fallback)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    refresh();
                    var values = getValues()
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => new string(value.Trim().Where(XmlConvert.IsXmlChar).ToArray()))
                        .Where(value => value.Length > 0)
                        .Distinct(StringComparer.Ordinal)
                        .Order(StringComparer.Ordinal)
                        .ToArray();
                    return values.Length == 0 ? fallback : string.Join("|", values);
                }
                catch (Exception)
                {
                    return fallback;
                }
            }

            return new RegistrationInformation
            {
                LicenseKey = string.Empty,
                CpuId = ReadHardwareValues(() => hardware.RefreshCPUList(false, 0, false),
                    () => hardware.CpuList.Select(cpu => cpu.ProcessorId), "UnknownCpu"),
                MotherboardId = ReadHardwareValues(() => { },
                    () => hardware.MotherboardList.Select(board => board.SerialNumber), "UnknownMotherboard"),
                PrimaryHardDriveId = ReadHardwareValues(() => { },
                    () => hardware.DriveList.Select(drive => drive.SerialNumber), "UnknownHardDrive"),
                MacAddresses = ReadHardwareValues(() => hardware.RefreshNetworkAdapterList(false, false, 0),
                    () => hardware.NetworkAdapterList.Select(adapter => new string(adapter.MACAddress?.Where(Uri.IsHexDigit).ToArray() ?? [])
                        .ToUpperInvariant()), "UnknownNetwork"),
                ProductName = "DatasetsPersonal",
                ProductVersion = version.ToString(2),
                ProcessorArchitecture = RuntimeInformation.OSArchitecture.ToString()
            };
        }, cancellationToken);
}
