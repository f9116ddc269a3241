using System.Threading.Tasks;
using Renbetra.Data.CommandContracts.Options;

namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// Asks for and saves the user's app-wide preferences.
/// </summary>
public interface IPreferencesService {

  /// <summary>Gets the user's preferences.</summary>
  /// <returns>The user's preferences.</returns>
  Task<UserPreferences> GetUserPreferences();

  /// <summary>Saves the user's preferences.</summary>
  /// <param name="preferences">The preferences to save.</param>
  Task SaveUserPreferences(UserPreferences preferences);
}
