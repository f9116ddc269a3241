/*
 * Turns each output reported by InstrumentOutputProcessorBase into an InstrumentOutput and appends
 * it to a caller-supplied observable collection. Callers run ProcessQuestion or
 * ProcessQuestionGrid and then read that collection. Every callback records the question's or
 * grid's CompositeId as the source, so the callbacks differ only in the representation type they
 * choose.
 */
using Ixvoria.Renbetra.Model.Ddi;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class InstrumentOutputCreatingProcessor : InstrumentOutputProcessorBase
    {
        /// <summary>
        /// The field holds the caller's own collection instance, so anyone observing it sees each
        /// addition while processing runs.
        /// </summary>
        private ObservableCollection<InstrumentOutput> instrumentOutputs;

        public InstrumentOutputCreatingProcessor(ObservableCollection<InstrumentOutput> instrumentOutputs)
            : base()
        {
            this.instrumentOutputs = instrumentOutputs;
        }

        /// <summary>
        /// With no response domain there is nothing to take a representation from, so Unknown is
        /// recorded.
        /// </summary>
        protected override void ActOnNoResponseDomains(Question question, string source, string automaticName, string finalName)
        {
            this.instrumentOutputs.Add(new InstrumentOutput(source, RepresentationType.Unknown, automaticName, finalName,
                sourceId: question.CompositeId));
        }


        protected override void ActOnBasicResponseDomain(Question question, ResponseDomain domain, 
            string source, string automaticName, string finalName)
        {
            // A plain domain, including a SelectOne code domain, supplies its own representation
            // type.
            this.instrumentOutputs.Add(new InstrumentOutput(source, domain.RepresentationType, automaticName, finalName,
                sourceId: question.CompositeId));
        }

        /// <summary>
        /// Each choice of a select-many question becomes its own output, recorded as Nominal.
        /// </summary>
        protected override void ActOnSelectManyMultipleChoice(Question question, Code code,
            string source, string automaticName, string finalName)
        {
            this.instrumentOutputs.Add(new InstrumentOutput(source, RepresentationType.Nominal, automaticName, finalName,
                sourceId: question.CompositeId));
        }

        /// <summary>
        /// A single-choice grid row yields one output that holds a code, hence Code.
        /// </summary>
        protected override void ActOnChoiceGridOutput(QuestionGrid choiceGrid, CodeDomain responseDomain, Code row,
            string source, string automaticName, string finalName)
        {
            this.instrumentOutputs.Add(new InstrumentOutput(source, RepresentationType.Code, automaticName, finalName,
                sourceId: choiceGrid.CompositeId));
        }

        protected override void ActOnSelectManyChoiceGridOutput(QuestionGrid choiceGrid, Code dimensionRow, Code responseCode,
            string source, string automaticName, string finalName)
        {
            this.instrumentOutputs.Add(new InstrumentOutput(source, RepresentationType.Nominal, automaticName, finalName,
                sourceId: choiceGrid.CompositeId));
        }

        /// <summary>
        /// The column's own response domain decides the type, so outputs from the same row can have
        /// different types.
        /// </summary>
        protected override void ActOnQuestionGridOutput(QuestionGrid grid, Code row, int columnIndex, ResponseDomain columnDomain,
            string source, string automaticName, string finalName)
        {
            this.instrumentOutputs.Add(new InstrumentOutput(source, columnDomain.RepresentationType, automaticName, finalName,
                sourceId: grid.CompositeId));
        }
    }
}
