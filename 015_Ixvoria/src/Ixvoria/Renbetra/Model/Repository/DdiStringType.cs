/*
 * Data-contract enum naming the kinds of text an item can carry, such as name, label, description,
 * keywords, subjects and titles, plus user id, custom field text and invariant text.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum DdiStringType
    {
        [EnumMember]
        None,

        [EnumMember]
        Name,

        [EnumMember]
        Label,

        [EnumMember]
        Description,

        [EnumMember]
        SummaryText,

        /// <summary>
        /// The explicit numbers keep each value fixed, so the values 5 and 12 through 29 have no
        /// member.
        /// </summary>
        [EnumMember]
        Synonym = 6,

        [EnumMember]
        Keywords = 7,

        [EnumMember]
        VersionRationale = 8,

        [EnumMember]
        Subjects = 9,

        [EnumMember]
        AlternateTitle = 10,

        [EnumMember]
        SubTitle = 11,

        [EnumMember]
        UserId = 30,

        [EnumMember]
        CustomFieldText = 31,

        [EnumMember]
        Invariant = 32,

        // Other names that callers use for the members above.
        ItemName = Name,
        /// <summary>
        /// These aliases carry no EnumMember attribute, so they stay out of the data contract, and
        /// each one equals the member it names.
        /// </summary>
        Abstract = SummaryText,
        Keyword = Keywords,
        Subject = Subjects,
        CustomFieldValue = CustomFieldText

    }
}
