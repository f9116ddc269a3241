using System;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Event that binds a value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EventArgs<T> : EventArgs
    {
        /// <summary>
        /// The value is fixed at construction and exposed read-only, so a handler cannot replace it
        /// for later handlers.
        /// </summary>
        private T valueField;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventArgs&lt;T&gt;" /> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public EventArgs(T value)
        {
            valueField = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public T Value
        {
            get
            {
                return valueField;
            }
        }
    }
}
