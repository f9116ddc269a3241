/*
 * Contract for a file importer: it states its name, weight, file filter, default extension and
 * system requirements, tests whether a path can be imported, and yields a PhysicalInstance, an
 * IDataReader or a DataSet.
 */
using Ixvoria.Renbetra.Model.Ddi;
using System.Data;

namespace Ixvoria.Renbetra.ViewModel.Import
{
    public interface IDataImporter
    {
        string Name { get; }

        int Weight { get; }

        string FileFilter { get; }

        string DefaultExtension { get; }

        /// <summary>
        /// Gives a bool result and also hands back a message string through the out parameter.
        /// </summary>
        bool AreSystemRequirementsSatisfied(out string message);

        bool CanImportDataSource(string path);

        bool SupportsSingleColumnStreaming { get; }

        bool SupportsColumnDataTypes { get; }

        PhysicalInstance Import(string path, string agencyId);

        IDataReader GetDataReader(string path);

        void MoveDataReaderToBeginning(IDataReader reader);

        DataSet GetDataSet(string path);

    }
}
