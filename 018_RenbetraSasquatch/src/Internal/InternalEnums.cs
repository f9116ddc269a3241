namespace Renbetra.Sasquatch.Internal;

/// <summary>The transport dialect named by an XPORT header record.</summary>
internal enum XportDialect { Version5, Version8 }

/// <summary>Storage type of an XPORT NAMESTR record.</summary>
internal enum XportVariableStorageKind { Unknown, Numeric, Character }

/// <summary>The long-metadata section of an XPORT member.</summary>
internal enum XportLongMetadataKind { None, LabelV8, LabelV9 }

/// <summary>How an XPORT structure reader settles an ambiguous row count.</summary>
internal enum XportAmbiguousRowPolicy { Throw, MaximumRows, MinimumRows }

/// <summary>How a double maps onto an IBM transport number.</summary>
internal enum XportNumericEncodingStatus { Exact, Rounded, Underflow, Overflow, NonFinite }
