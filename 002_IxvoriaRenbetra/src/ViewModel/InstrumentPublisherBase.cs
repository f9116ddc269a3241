using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class that helps implement some of the IInstrumentPublisher functionality.
    /// </summary>
    public abstract class InstrumentPublisherBase : IInstrumentPublisher
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public int Weight { get; set; }
        
        /// <summary>
        /// Gets or sets the default extension.
        /// </summary>
        /// <value>
        /// The default extension.
        /// </value>
        public string DefaultExtension { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is interactive.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is interactive; otherwise, <c>false</c>.
        /// </value>
        public bool IsInteractive { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance [has options user interface].
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance [has options user interface]; otherwise, <c>false</c>.
        /// </value>
        public bool HasOptionsUserInterface { get; set; }

        /// <summary>
        /// Gets a value indicating whether the publisher can publish the specified instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="messages">A collection of messages explaining why the instrument cannot be published (if false is returned).</param>
        /// <returns></returns>
        public abstract bool CanPublish(Instrument instrument, List<string> messages);
        
        /// <summary>
        /// Publishes the specified instrument.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="outputPath">The output path.</param>
        public abstract void Publish(Node node, Instrument instrument, string outputPath);
        
        /// <summary>
        /// Asks the user for options for publication, if necessary.
        /// </summary>
        /// <returns></returns>
        public virtual bool PromptUserForOptions()
        {
            // Returning true lets publishing go ahead; publishers without options need not
            // override this.
            return true;
        }

        /// <summary>
        /// Determines whether this instance can publish the specified instrument based on has any unsupported item types.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="messages">The messages.</param>
        /// <param name="unsupportedTypes">The unsupported types.</param>
        /// <returns>False if any of the given types is present.</returns>
        protected bool CanPublishBasedOnContents(Instrument instrument, List<string> messages, params Guid[] unsupportedTypes)
        {
            // The counter visits the whole instrument once, and then every unsupported type is
            // checked against the counts.
            ItemCounter counter = new ItemCounter();
            instrument.Accept(counter);

            bool returnValue = true;
            // The loop does not stop at the first match, so every unsupported type found adds its
            // own message.
            foreach (Guid type in unsupportedTypes)
            {
                // A type missing from the counts, or counted zero times, does not block
                // publishing.
                if (counter.CountsByType.ContainsKey(type) &&
                    counter.CountsByType[type] > 0)
                {
                    messages.Add(string.Format("The publisher does not support instruments with {0} items.", DdiItemType.GetLabelForItemType(type)));
                    // Messages are only appended; the caller owns the list and it is never cleared
                    // here.
                    returnValue = false;
                }
            }
            return returnValue;
        }
    }
}
