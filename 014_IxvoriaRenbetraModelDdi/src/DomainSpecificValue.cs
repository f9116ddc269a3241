/*
 * Pairs an optional attachment domain with a list of string values.
 */
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class DomainSpecificValue
    {
        public int? AttachmentDomain { get; set; }
        public ObservableCollection<string> Values { get; set; }
    }
}
