/*
 * Produces display labels for nodes, letting an optional INodeDisplayLabelProvider from the
 * bootstrapper override the metadata's own label. The provider is looked up once on first use and
 * cached in static state, including a null result, so later calls do not repeat the lookup.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    public static class NodeDisplayLabelHelper
    {
        private static INodeDisplayLabelProvider provider;
        private static bool hasCheckedForProvider;

        public static string GetDisplayLabelForItem(Ixvoria.Renbetra.Model.Repository.RepositoryItemMetadata item)
        {
            if (!hasCheckedForProvider)
            {
                provider = Bootstrapper.Current.GetInstance<INodeDisplayLabelProvider>();
                hasCheckedForProvider = true;
            }

            if(provider == null)
            {
                return item.DisplayLabel;
            }

            // Any exception from the provider is swallowed, and a fixed error text is shown as the
            // label instead.
            try
            {
                return provider.GetDisplayLabelForItem(item);
            }
            catch
            {
                return "An addin caused an error";
            }

        }

        /// <summary>
        /// Falls back in order: the compliance concept's label if it is not blank, then the
        /// external compliance code, then the fixed text Quality Item.
        /// </summary>
        public static string GetDisplayLabelForItem(QualityStatementItem item)
        {
            //quality statement item may not have display labels populated, however
            //loading the compliance concept will result in getting the metadata including
            //name and description

            if (item.ComplianceConcept != null)
            {
                var metadata = item.ComplianceConcept.GetMetadata();
                var value = GetDisplayLabelForItem(metadata);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            if (!CodeValue.IsNullOrWhiteSpace(item.ExternalComplianceCode))
            {
                return item.ExternalComplianceCode.Value;
            }

            return "Quality Item";


        }


    }
}
