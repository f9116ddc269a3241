/*
 * Comparison node for instrument activities, carrying display condition and originating branch.
 */
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
	public class InstrumentComparisonNode : ComparisonNode
	{
		public ActivityBase Activity => Item as ActivityBase;
		public Condition DisplayLogic { get; set; }
		public CustomIfElseBranchActivity Branch { get; set; }
	}
}
