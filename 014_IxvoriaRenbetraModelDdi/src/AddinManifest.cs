/*
 * Describes the DDI support add-in to a MEF host: it is exported under the IAddinManifest
 * contract, and each new instance holds a fixed name and publisher plus the version and date read
 * from RevisionInfo.
 */
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    [System.ComponentModel.Composition.Export(typeof(Ixvoria.Renbetra.Model.IAddinManifest))]
    public class AddinManifest : IAddinManifest
    {
        public String Name { get; set; }
        public String Version { get; set; }
        public DateTime Date { get; set; }
        public String Publisher { get; set; }

        public AddinManifest()
        {
            this.Name = "Renbetra DDI Support";
            this.Version = Ixvoria.Renbetra.Model.Utility.RevisionInfo.FullVersionString;
            this.Date = Ixvoria.Renbetra.Model.Utility.RevisionInfo.Date;
            this.Publisher = "Renbetra";
        }
    }
}
