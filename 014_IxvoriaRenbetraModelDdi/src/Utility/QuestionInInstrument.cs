/*
 * Change-notifying wrapper around one question, statement or measurement activity found in an
 * instrument, plus the ordered conditions that enclose it. Each constructor sets one of the three
 * typed properties. Activity returns the first non-null of them in question, statement,
 * measurement order, so every typed setter also announces a change to Activity.
 */
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class QuestionInInstrument : NotificationObject
    {
        private QuestionActivity questionActivity;
        public QuestionActivity QuestionActivity
        {
            get 
            {
                return this.questionActivity; 
            }
            set
            {
                // Assigning an equal value raises nothing. Otherwise both Activity and the typed
                // property are announced, since Activity is computed from the three fields.
                if (object.Equals(this.questionActivity, value)) return;
                this.questionActivity = value;
                this.RaisePropertyChanged("Activity");
                this.RaisePropertyChanged("QuestionActivity");
            }
        }

        private StatementActivity statementActivity;
        public StatementActivity StatementActivity
        {
            get
            {
                return this.statementActivity;
            }
            set
            {
                if (object.Equals(this.statementActivity, value)) return;
                this.statementActivity = value;
                this.RaisePropertyChanged("Activity");
                this.RaisePropertyChanged("StatementActivity");
            }
        }

        private MeasurementActivity measurementActivity;
        public MeasurementActivity MeasurementActivity
        {
            get
            {
                return this.measurementActivity;
            }
            set
            {
                if (object.Equals(this.measurementActivity, value)) return;
                this.measurementActivity = value;
                this.RaisePropertyChanged("Activity");
                this.RaisePropertyChanged("MeasurementActivity");
            }
        }

        /// <summary>
        /// If several typed properties get set, question wins over statement and statement over
        /// measurement. The result is null when none is set.
        /// </summary>
        public ActivityBase Activity
        {
            get
            {
                if (this.QuestionActivity != null) return this.QuestionActivity;
                if (this.StatementActivity != null) return this.StatementActivity;
                if (this.MeasurementActivity != null) return this.MeasurementActivity;
                return null;
            }
        }

        /// <summary>
        /// The collection is created once and never replaced, so callers add to it in place and
        /// bindings to it stay valid.
        /// </summary>
        private ObservableCollection<QuestionInInstrumentCondition> ConditionsField
            = new ObservableCollection<QuestionInInstrumentCondition>();

        public ObservableCollection<QuestionInInstrumentCondition> Conditions
        {
            get { return this.ConditionsField; }
        }

        public QuestionInInstrument(QuestionActivity questionActivity)
        {
            this.QuestionActivity = questionActivity;
        }

        public QuestionInInstrument(StatementActivity statementActivity)
        {
            this.StatementActivity = statementActivity;
        }

        public QuestionInInstrument(MeasurementActivity measurementActivity)
        {
            this.MeasurementActivity = measurementActivity;
        }
    }
}
