/*
 * Chooses a comparison by the runtime types of two versionable items. Physical instances,
 * instruments, code lists and quality statements each go to their own detector when both sides are
 * of that type. Any other pair, including one whose two sides differ in type, falls back to the
 * generic property comparison with an empty item label.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class VersionableDifferenceDetector
    {
        public DifferenceResult DetectDifferences(IVersionable oldItem, IVersionable newItem)
        {
            if (oldItem is PhysicalInstance oldPhysicalInstance && newItem is PhysicalInstance newPhysicalInstance)
            {
                PhysicalInstanceDifferenceDetector detector = new PhysicalInstanceDifferenceDetector();
                return detector.DetectDifferences(oldPhysicalInstance, newPhysicalInstance);
            }

            if (oldItem is Instrument oldInstrument && newItem is Instrument newInstrument)
            {
                InstrumentDifferenceDetector detector = new InstrumentDifferenceDetector();
                return detector.DetectDifferences(oldInstrument, newInstrument);
            }

            if (oldItem is CodeList oldCodeList && newItem is CodeList newCodeList)
            {
                CodeListDifferenceDetector detector = new CodeListDifferenceDetector();
                return detector.DetectDifferences(oldCodeList, newCodeList);
            }

            if (oldItem is QualityStatement oldQS && newItem is QualityStatement newQS)
            {
                QualityStatementDifferenceDetector detector = new QualityStatementDifferenceDetector();
                return detector.DetectDifferences(oldQS, newQS);
            }

            // The type checks run in order, so a pair matching more than one type is handled by
            // the first matching branch.
            GenericDifferenceDetector defaultDetector = new GenericDifferenceDetector();
            DifferenceResult result = defaultDetector.DetectDifferences(oldItem, newItem, "", true);
            return result;
        }
    }
}
