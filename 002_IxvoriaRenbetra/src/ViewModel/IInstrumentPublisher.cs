using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// An interface for an object capable of rendering instruments.
    /// </summary>
    public interface IInstrumentPublisher
    {
        string Name { get; }
        int Weight { get; }
        bool IsInteractive { get; }
        string DefaultExtension { get; set; }

        /// <summary>
        /// Returns true if the instrument is suitable for publishing by the current publisher.
        /// </summary>
        /// <param name="instrument"></param>
        /// <param name="messages">Information about why the instrument cannot be published.</param>
        /// <returns></returns>
        bool CanPublish(Instrument instrument, List<string> messages);

        /// <summary>
        /// Publishing writes to outputPath; DefaultExtension suggests the file type.
        /// </summary>
        void Publish(Node node, Instrument instrument, string outputPath);
    }
}
