using System;
using System.Collections.Generic;

namespace Renbetra.Sasquatch;

/// <summary>
/// Raw SPSS custom attributes. Attribute names and values remain exactly as declared in the
/// source dictionary, including IBM-reserved attributes.
/// </summary>
public sealed record SpssAttribute(string Name, IReadOnlyList<string> Values);

/// <summary>
/// A raw $VARSET definition. <c>Name</c> is the referenced name after the leading dollar.
/// Member names are preserved exactly; resolving them against the dictionary is a later layer.
/// </summary>
public sealed record SpssVariableSet(string Name, IReadOnlyList<string> Variables);

/// <summary>
/// A record type 7 subtype 7 multiple response definition ($MRSETS). <c>Kind</c> is
/// 'D' (multiple dichotomy) or 'C' (multiple category).
/// </summary>
public sealed record SpssMultipleResponseSet(
    string Name,
    char Kind,
    string CountedValue,
    string Label,
    int? LabelSource,
    IReadOnlyList<string> Variables);
