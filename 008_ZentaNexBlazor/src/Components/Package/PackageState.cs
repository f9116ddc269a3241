/*
 * Immutable snapshot of check and build progress, their errors, and output-folder options.
 */
namespace ZentaNex.Blazor.Components.Package;

public sealed record PackageState(
	bool Checking,
	bool CheckedOnce,
	Exception? CheckError,
	bool Building,
	bool Done,
	Exception? BuildError,
	string? OutputFolder,
	bool TargetExists,
	bool Overwrite,
	bool ContainsSource);
