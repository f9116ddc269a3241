/*
 * Defines the request form of a versioned item identifier (agency, GUID and version), plus
 * extension methods that convert it to and from IdentifierTriple. The converters copy the three
 * parts field by field into a new collection in input order, so a round trip keeps identifier,
 * version and agency.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class IdentifierInRequest
    {
        /// <summary>
        /// Lets serializers and validators create an instance before filling in its properties.
        /// </summary>
        public IdentifierInRequest()
        {
        }

        /// <summary>
        /// The parameter order (identifier, version, agency) matches the IdentifierTriple
        /// constructor used by the converters below.
        /// </summary>
        public IdentifierInRequest(Guid identifier, long version, string agencyId)
        {
            AgencyId = agencyId;
            Identifier = identifier;
            Version = version;

        }

        [Required]
        public string AgencyId { get; set; }

        [Required]
        public Guid Identifier { get; set; }

        [Required]
        public long Version { get; set; }
    }

    public static class IdentifierExtensions
    {
        public static IdentifierTriple ToIdentifier(this IdentifierInRequest iir)
        {
            return new IdentifierTriple(iir.Identifier, iir.Version, iir.AgencyId);
        }

        /// <summary>
        /// The list is enumerated directly, so it must not be null; an empty list gives an empty
        /// collection.
        /// </summary>
        public static Collection<IdentifierTriple> ToIdentifierCollection(this Collection<IdentifierInRequest> list)
        {
            Collection<IdentifierTriple> ids = new Collection<IdentifierTriple>();

            foreach (var iir in list)
            {
                ids.Add(new IdentifierTriple(iir.Identifier, iir.Version, iir.AgencyId));
            }

            return ids;
        }

        /// <summary>
        /// Accepts any enumerable of triples, so a Collection or List of IdentifierTriple can be
        /// passed in.
        /// </summary>
        public static Collection<IdentifierInRequest> ToIdentifierInRequest(this System.Collections.Generic.IEnumerable<IdentifierTriple> list)
        {
            Collection<IdentifierInRequest> ids = new Collection<IdentifierInRequest>();

            foreach (var item in list)
            {
                ids.Add(new IdentifierInRequest(item.Identifier, item.Version, item.AgencyId));
            }

            return ids;
        }
    }
}
