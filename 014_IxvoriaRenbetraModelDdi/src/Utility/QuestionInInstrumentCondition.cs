using System;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Change-notifying description of one construct that encloses a question: its type Guid,
    /// condition text, title, whether the text is formal logic, and its nesting level. Every setter
    /// ignores an unchanged value and otherwise raises PropertyChanged with its own name.
    /// </summary>
    public class QuestionInInstrumentCondition : NotificationObject
    {
        private Guid type;
        public Guid ConditionType
        {
            get { return this.type; }
            set {
                if (this.type == value) return;
                this.type = value;
                this.RaisePropertyChanged("ConditionType");
            }
        }

        private string condition;
        public string Condition
        {
            get { return condition; }
            set {
                // Strings compare ordinally, so a change in letter case alone counts as a change.
                if (string.Equals(this.condition, value, StringComparison.Ordinal)) return;
                condition = value;
                this.RaisePropertyChanged("Condition");
            }
        }

        private string title;
        public string Title
        {
            get { return this.title; }
            set
            {
                if (string.Equals(this.title, value, StringComparison.Ordinal)) return;
                this.title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        private bool hasFormalLogic;
        public bool HasFormalLogic
        {
            get { return this.hasFormalLogic; }
            set
            {
                if (this.hasFormalLogic == value) return;
                this.hasFormalLogic = value;
                this.RaisePropertyChanged("HasFormalLogic");
            }
        }

        private int level;
        public int Level
        {
            get { return this.level; }
            set
            {
                if (this.level == value) return;
                this.level = value;
                // IndentLevel is derived from Level, so its change is announced here as well.
                this.RaisePropertyChanged("IndentLevel");
                this.RaisePropertyChanged("Level");
            }
        }

        public int IndentLevel
        {
            // Twelve units per level, so level 2 gives 24 and level 0 gives 0.
            get { return this.Level * 12; }
        }
    }
}
