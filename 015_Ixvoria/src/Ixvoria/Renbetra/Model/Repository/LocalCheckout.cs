/*
 * Describes one checked-out item by checkout id, identifier, version, agency and set name.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

public class LocalCheckout
{
    public long CheckoutId { get; set; }
    public Guid Identifier { get; set; }
    public long Version { get; set; }
    public string AgencyId { get; set; }
    public string SetName { get; set; }
    public bool IsReadOnly { get { return false; } }

    /// <summary>
    /// Hidden from designer serialization because its value is built from Identifier, Version and
    /// AgencyId, which are stored separately.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IdentifierTriple CompositeId
    {
        get
        {
            return new IdentifierTriple(Identifier, Version, AgencyId);
        }
        // A null value is rejected with ArgumentNullException.
        set
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Identifier = value.Item1;
            Version = value.Item2;
            AgencyId = value.Item3;
        }
    }

    /// <summary>
    /// Produces agency:identifier:version:set; for example, agency ex, version 3 and set HEAD give
    /// ex:&lt;guid&gt;:3:HEAD, and a null AgencyId or SetName formats as empty text.
    /// </summary>
    public override string ToString()
    {
        return string.Format("{0}:{1}:{2}:{3}", new Object[] {
                AgencyId,
                Identifier.ToString(),
                Version,
                SetName
            });
    }
}
