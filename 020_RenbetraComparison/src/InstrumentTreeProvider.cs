/*
 * Supplies comparison trees for survey instruments through InstrumentTreeBuilder and sends
 * node-level and root-level field comparisons to ActivityFieldComparer.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
	public class InstrumentTreeProvider : ILogicalTreeProvider
	{
		public ComparisonTree Build(IVersionable rootItem)
		{
			// Any other root type throws, so this provider serves only Instrument roots.
			var instrument = rootItem as Instrument;
			if (instrument == null)
			{
				throw new InvalidOperationException("The instrument tree provider can only compare survey instruments.");
			}

			var builder = new InstrumentTreeBuilder();
			return builder.Build(instrument);
		}

		public void CompareFields(ChangeNode node, ComparisonNode oldNode, ComparisonNode newNode)
		{
			// Direct casts, so both nodes must be instrument nodes, or InvalidCastException is
			// thrown.
			ActivityFieldComparer.CollectChanges(node, (InstrumentComparisonNode)oldNode, (InstrumentComparisonNode)newNode);
		}

		public void CompareRootFields(ChangeNode root, IVersionable oldItem, IVersionable newItem)
		{
			ActivityFieldComparer.CollectInstrumentChanges(root, (Instrument)oldItem, (Instrument)newItem);
		}
	}
}
