namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints of the Nominal Response Domain.
    /// </summary>
    public class NominalDomain
        : ResponseDomain
    {
        /// <summary>
        /// Adds only its representation type to the base domain.
        /// </summary>
        public NominalDomain()
        {
            RepresentationType = RepresentationType.Nominal;
        }
    }
}
