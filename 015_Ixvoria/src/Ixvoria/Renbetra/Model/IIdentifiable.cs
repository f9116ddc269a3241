/*
 * Identity contract giving an agency id, a Guid identifier and user ids, layered on a contract
 * that exposes custom field and user attribute collections.
 */
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model
{
    public interface IIdentifiable : IHasCustomFields
    {
        string AgencyId { get; set; }
        Guid Identifier { get; set; }
        UserIdCollection UserIds { get; }
    }

    public interface IHasCustomFields
    {
        ObservableCollection<CustomField> CustomFields { get; }
        ObservableCollection<UserAttribute> UserAttributes { get; }
    }
}
