using System;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A licence registration: the key, the product and the hardware it is bound to. A licence
    /// file holds it as XML (XmlSerializer); the licence request sends it as JSON.
    /// </summary>
    [Serializable]
    public class RegistrationInformation
    {
        public string LicenseKey { get; set; }

        public string CpuId { get; set; }

        public string MotherboardId { get; set; }

        public string PrimaryHardDriveId { get; set; }

        public string MacAddresses { get; set; }

        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        public string ProcessorArchitecture { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public bool EnterpriseDeploy { get; set; }
    }
}
