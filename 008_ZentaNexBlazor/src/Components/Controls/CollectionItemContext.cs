using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Implicit cascading value surfacing the nearest enclosing collection
/// item editor's current item and write-back callback, so a child editor
/// (entity reference, concept picker) commits its selection in place
/// rather than self-appending.
/// </summary>
public sealed record CollectionItemContext<TItem>(
    TItem Value,
    EventCallback<TItem> ValueChanged);
