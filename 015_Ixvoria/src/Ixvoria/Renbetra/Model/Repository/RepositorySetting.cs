using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// A setting in the repository.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositorySetting
    {
        /// <summary>
        /// The string value of the setting.
        /// </summary>
        [DataMember]
        public string Value { get; set;}

        /// <summary>
        /// The name of the setting.
        /// </summary>
        [DataMember]
        public string SettingName { get; set; }

        /// <summary>
        /// The integer value of the setting.
        /// </summary>
        [DataMember]
        public long? LongValue { get; set; }
    }

}
