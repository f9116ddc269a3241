using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// The managing agency of an identifier.
    /// </summary>
    public class InternationalIdentifier : NotificationObject
    {
        /// <summary>
        /// Starts as an empty CodeValue rather than null, so ManagingAgency can be read without a
        /// null check.
        /// </summary>
        private CodeValue managingAgency = new CodeValue();
        private string identifier;

        /// <summary>
        /// The managing agency for the identifier.
        /// </summary>
        public CodeValue ManagingAgency
        {
            get { return this.managingAgency; }
            set
            {
                if (object.Equals(this.managingAgency, value))
                {
                    return;
                }
                this.managingAgency = value;
                this.RaisePropertyChanged("ManagingAgency");
            }
        }


        /// <summary>
        /// An identifier for an item.
        /// </summary>
        /// <example>
        /// 10.1038/sdata.2014.26
        /// </example>
        public string Identifier
        {
            get { return this.identifier; }
            set
            {
                // Uses ordinal string comparison, so a change of case alone still counts as a
                // change and raises a notice.
                if (string.Equals(this.identifier, value))
                {
                    return;
                }
                this.identifier = value;
                this.RaisePropertyChanged("Identifier");
            }
        }
    }
}
