using System.Text.Json;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Tests;

public class RegistrationInformationTests
{
    [Fact]
    public void RegistrationRoundTripsThroughXmlAndJson()
    {
        var registration = new RegistrationInformation
        {
            LicenseKey = "KEY",
            CpuId = "CPU1|CPU2",
            MotherboardId = "BOARD",
            PrimaryHardDriveId = "DISK",
            MacAddresses = "001122334455",
            ProductName = "DatasetsPersonal",
            ProductVersion = "1.0",
            ProcessorArchitecture = "X64",
            ExpirationDate = new DateTime(2030, 1, 31, 0, 0, 0, DateTimeKind.Utc),
            EnterpriseDeploy = true
        };

        var serializer = new XmlSerializer(typeof(RegistrationInformation));
        var xml = new StringWriter();
        serializer.Serialize(xml, registration);
        var fromXml = (RegistrationInformation)serializer.Deserialize(new StringReader(xml.ToString()));
        var fromJson = JsonSerializer.Deserialize<RegistrationInformation>(JsonSerializer.Serialize(registration));

        foreach (var copy in new[] { fromXml, fromJson })
        {
            Assert.Equal(JsonSerializer.Serialize(registration), JsonSerializer.Serialize(copy));
        }
        Assert.Contains("<ExpirationDate>2030-01-31T00:00:00Z</ExpirationDate>", xml.ToString());
    }
}
