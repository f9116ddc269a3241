namespace Renbetra.Catalog.Domain.Validation;

/// <summary>Marker type for localized validation messages.</summary>
public sealed class RequestValidationMessages;
