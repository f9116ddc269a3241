using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Primary contract for the Renbetra addin manifest.
    /// </summary>
    public interface IAddinManifest
    {
        string Name { get; set; }
        string Version { get; set; }
        DateTime Date { get; set; }
        string Publisher { get; set; }
    }
}
