using System;
using System.Threading.Tasks;

namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// Holds the license state for this process and announces when it changes, so every page is a
/// render of the backend's decision rather than a copy of it.
/// </summary>
public interface IDatasetsLicenseContext {

  /// <summary>The current license state.</summary>
  DatasetsLicense Current { get; }

  /// <summary>Raised after <see cref="Current"/> changes, so a component can re-render.</summary>
  event Func<Task>? Changed;
}
