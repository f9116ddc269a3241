using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class that implements some of the IQualityStatementItemFilter functionality.
    /// </summary>
    public abstract class QualityStatementItemFilterBase : IQualityStatementItemFilter
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public int Weight { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the QualityStatementItemFilterBase class.
        /// </summary>
        public QualityStatementItemFilterBase(string name, int weight)
        {
            Name = name;
            Weight = weight;
            // New filters start enabled; subclasses may change this through the protected setter.
            IsEnabled = true;
        }

        /// <summary>
        /// Gets the state of the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public abstract QualityStatementItemState GetItemState(QualityStatementItem item);
    }
}
