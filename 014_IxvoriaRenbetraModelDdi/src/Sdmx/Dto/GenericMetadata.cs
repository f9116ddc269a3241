/*
 * Plain data classes forming the in-memory SDMX generic metadata message: a header with a
 * structure reference, and a metadata set whose report holds a target with reference values and a
 * recursive tree of reported attributes.
 */
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto
{
    public class GenericMetadata
    {
        public Header Header { get; set; }

        public MetadataSet MetadataSet { get; set; }

        public string DataProvider { get; set; }

        public string Dataflow { get; set; }
    }

    public class Header
    {
        public string Id { get; set; }

        public bool Test { get; set; }

        public DateTime PreparedDate { get; set; }

        public string SenderId { get; set; }

        /// <summary>
        /// Settable only within this assembly, where the report converter assigns it.
        /// </summary>
        public string Name { get; internal set; }

        public Structure Structure { get; set; }
    }

    public class Structure
    {
        public string Id { get; set; }

        public Ref Ref { get; set; }
    }

    public class Ref
    {
        public string AgencyId { get; set; }

        public string Id { get; set; }

        public string Version { get; set; }
    }

    public class MetadataSet
    {
        public string StructureRef { get; set; }

        public Report Report { get; set; }
    }

    public class Report
    {
        public string Id { get; set; }

        public Target Target { get; set; }
        
        public AttributeSet AttributeSet { get; set; }
    }

    public class Target
    {
        public string Id { get; set; }

        /// <summary>
        /// Getter-only and initialized, so the list is never null and callers add to it instead of
        /// replacing it.
        /// </summary>
        public List<ReferenceValue> ReferenceValues { get; } = new List<ReferenceValue>();
    }

    public class ReferenceValue
    {
        public string Id { get; set; }
        public string ObjectReferenceUrn { get; set; }
    }

    public class AttributeSet
    {
        public List<ReportedAttribute> ReportedAttributes { get; } = new List<ReportedAttribute>();
    }

    public class ReportedAttribute
    {
        public string Id { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Nested attributes; null means a leaf, and both serializers recurse through it.
        /// </summary>
        public AttributeSet AttributeSet { get; set; }
    }
}
