using System;
using System.IO;
using System.Reflection;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Name and version of this library, as written into logs, user agents and the software
    /// description of exported DDI.
    /// </summary>
    public static class RevisionInfo
    {
        private static readonly Assembly assembly = typeof(RevisionInfo).Assembly;

        private static readonly Version version = assembly.GetName().Version ?? new Version(1, 0, 0, 0);

        /// <summary>
        /// Identifies this software in exported DDI.
        /// </summary>
        public static readonly Guid SoftwareId = Guid.Parse("d3f528a9-3a50-4f2e-9b45-afc129b784fb");

        public const string ProgramName = "Renbetra";

        public const string Description = "Renbetra metadata model";

        /// <summary>
        /// Major.minor, e.g. "1.0".
        /// </summary>
        public static string VersionName
        {
            get { return version.ToString(2); }
        }

        /// <summary>
        /// Build.revision, e.g. "0.0".
        /// </summary>
        public static string RevisionString
        {
            get { return Math.Max(version.Build, 0) + "." + Math.Max(version.Revision, 0); }
        }

        public static string FullVersionString
        {
            get { return version.ToString(); }
        }

        /// <summary>
        /// When this library was built, taken from its file; now when the file is unknown.
        /// </summary>
        public static DateTime Date
        {
            get
            {
                string location = assembly.Location;
                return !string.IsNullOrEmpty(location) && File.Exists(location)
                    ? File.GetLastWriteTimeUtc(location)
                    : DateTime.UtcNow;
            }
        }
    }
}
