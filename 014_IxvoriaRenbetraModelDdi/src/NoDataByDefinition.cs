/*
 * Response domain type that declares no members beyond its base.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public class NoDataByDefinition : ResponseDomain
    {
        public NoDataByDefinition() : base()
        {
        }
    }
}
