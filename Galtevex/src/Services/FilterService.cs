using System;
using System.Collections.Generic;
using Galtevex.Models;

namespace Galtevex.Services;

// Holds the available filter types and a validation callback, both supplied
// through Init so the service does not depend on the filter implementation.
public sealed class FilterService
{
    public static FilterService Instance { get; } = new();

    public IReadOnlyList<FilterTypeInfo> FilterTypes { get; private set; }
        = System.Array.Empty<FilterTypeInfo>();

    Func<string, bool>? _validate;

    /// <summary>
    /// The types list is stored as given, not copied.
    /// </summary>
    public void Init(Func<string, bool> validate, IReadOnlyList<FilterTypeInfo> types)
    {
        _validate = validate;
        FilterTypes = types;
    }

    // Runs the validation callback; accepts when none is set or it throws.
    public bool Validate(string filter)
    {
        // A null filter is passed as an empty string; a missing callback or one that throws
        // accepts the filter.
        try { return _validate?.Invoke(filter ?? "") ?? true; }
        catch { return true; }
    }
}
