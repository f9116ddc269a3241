/*
 * Holds an XML item element together with the notes and other material associated with it, all as
 * settable properties with no logic.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class DdiFragment 
    {
        public XmlNode ItemElement
        {
            get;
            set;
        }

        public Collection<Note> Notes
        {
            get;
            set;
        }

        public Collection<OtherMaterial> OtherMaterials
        {
            get;
            set;
        }
    }
}
