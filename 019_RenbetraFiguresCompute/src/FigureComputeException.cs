namespace Renbetra.Figures.Compute;

/// <summary>
/// A request that cannot be computed, such as a missing channel or too few rows. Its message is
/// meant for the user: FigureComputeService.ComputeAsync returns it as FigureComputeResult.Failed.
/// </summary>
public sealed class FigureComputeException : Exception
{
    public FigureComputeException(string message) : base(message) { }
}
