/*
 * Builds a version-history grid for a repository item, including the items its versions are based
 * on. ProcessHistoryForItem walks the versions and, recursively, each BasedOn reference into one
 * flat entry list. GetHistoryForItem then sorts that list into rows, newest first, and gives each
 * distinct item its own column. It marks dots and vertical lines between successive versions of
 * the same item, then adds lines from each version to the versions it is based on. The results are
 * stored in each entry's ColumnStates and returned with the column keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Commands.History
{
    /// <summary>
    /// Builds the version history of an item, including the items it is based on.
    /// </summary>
    public class HistoryBuilder
    {
        /// <summary>
        /// Gets the history for an item.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="identifier">The identifier.</param>
        /// <param name="agencyId">The agency identifier.</param>
        /// <returns></returns>
        public HistoryInformation GetHistoryForItem(RepositoryClientBase client, Guid identifier, string agencyId)
        {
            HistoryInformation info = new HistoryInformation();

            // This set is shared across every recursive call, keyed by agency and identifier
            // rather than by version, so each item's history is fetched at most once.
            var visitedItems = new HashSet<Tuple<string, Guid>>();
            var allHistoryEntries = new Collection<HistoryEntry>();
            ProcessHistoryForItem(client, identifier, agencyId, allHistoryEntries, visitedItems);

            // Newest entries come first.
            List<HistoryEntry> entries = allHistoryEntries.OrderByDescending(x => x.Item.VersionDate).ToList();

            // One column per item, with its versions from oldest to newest.
            var columns = allHistoryEntries
                .OrderBy(x => x.Item.VersionDate)
                .ToList()
                .GroupBy(x => x.Item.AgencyId + x.Item.Identifier.ToString());

            info.VisualizationColumnIdentifiers.Clear();
            // GroupBy keeps the order in which keys first appear, so columns follow each item's
            // oldest version. The grouping is enumerated again below and yields the same order
            // both times.
            foreach (var column in columns)
            {
                info.VisualizationColumnIdentifiers.Add(column.Key);
            }

            // Every entry gets one state per column, so the ColumnStates[index] lookups below are
            // always in range.
            foreach (HistoryEntry entry in entries)
            {
                foreach (string columnId in info.VisualizationColumnIdentifiers)
                {
                    entry.ColumnStates.Add(new HistoryEntryColumnState());
                }
            }

            // Draw the dots and the lines between versions of the same item.
            var columnByEntry = new Dictionary<HistoryEntry, int>();
            int columnIndex = 0;
            foreach (var column in columns)
            {
                int count = column.Count();
                for (int i = 0; i < count; i++)
                {
                    HistoryEntry entry = column.ElementAt(i);
                    entry.ColumnStates[columnIndex].HasDot = true;
                    columnByEntry.Add(entry, columnIndex);

                    // Rows are numbered from the newest at 0, so the next newer version of the
                    // same item sits at a smaller row.
                    int entryRow = entries.IndexOf(entry);
                    if (i != count - 1)
                    {
                        entry.ColumnStates[columnIndex].HasUp = true;

                        HistoryEntry nextEntry = column.ElementAt(i + 1);
                        int nextRow = entries.IndexOf(nextEntry);
                        nextEntry.ColumnStates[columnIndex].HasDown = true;

                        // For example, a version at row 5 whose next version is at row 2 gives
                        // rows 4 and 3 both an up and a down line in this column.
                        for (int row = entryRow - 1; row > nextRow; row--)
                        {
                            HistoryEntry between = entries[row];
                            between.ColumnStates[columnIndex].HasUp = true;
                            between.ColumnStates[columnIndex].HasDown = true;
                        }
                    }
                }
                columnIndex++;
            }

            // Draw the lines to the items each version is based on.
            var drawnLinks = new HashSet<string>();
            // Rows are walked from the oldest upward. Together with the link set, only the oldest
            // version of an item draws its line to a given source.
            for (int row = entries.Count - 1; row >= 0; row--)
            {
                HistoryEntry entry = entries[row];
                if (entry.Item.BasedOn == null)
                {
                    continue;
                }

                foreach (TypedIdTriple basedOnIdentifier in entry.Item.BasedOn.Items)
                {
                    // Sources are matched by composite id. References to versions outside the
                    // fetched history are skipped.
                    HistoryEntry source = entries.LastOrDefault(x => x.Item.CompositeId == basedOnIdentifier.CompositeId);
                    if (source == null)
                    {
                        continue;
                    }

                    // The key uses the entry's agency and identifier without its version, so links
                    // are de-duplicated per item and source pair.
                    string link = entry.Item.AgencyId + entry.Item.Identifier.ToString() + "-" + source.Item.CompositeId.ToString();
                    if (drawnLinks.Contains(link))
                    {
                        continue;
                    }
                    drawnLinks.Add(link);

                    int entryColumn = columnByEntry[entry];
                    int sourceColumn = columnByEntry[source];
                    int sourceRow = entries.IndexOf(source);

                    // A horizontal line is drawn only when the source column lies left of the
                    // entry's column. With the entry in column 3 and the source in column 1,
                    // column 3 gets left, column 1 gets right, and column 2 gets both.
                    if (sourceColumn < entryColumn)
                    {
                        entry.ColumnStates[entryColumn].HasLeft = true;
                        entry.ColumnStates[sourceColumn].HasRight = true;
                        for (int c = sourceColumn + 1; c < entryColumn; c++)
                        {
                            entry.ColumnStates[c].HasLeft = true;
                            entry.ColumnStates[c].HasRight = true;
                        }
                    }

                    // The vertical line runs in the source column. Intermediate rows are filled
                    // only when the source row is below the entry row.
                    entry.ColumnStates[sourceColumn].HasDown = true;
                    source.ColumnStates[sourceColumn].HasUp = true;
                    for (int r = row + 1; r < sourceRow; r++)
                    {
                        HistoryEntry between = entries[r];
                        between.ColumnStates[sourceColumn].HasUp = true;
                        between.ColumnStates[sourceColumn].HasDown = true;
                    }
                }
            }

            foreach (HistoryEntry entry in entries)
            {
                info.History.Add(entry);
            }

            return info;
        }

        private void ProcessHistoryForItem(RepositoryClientBase client, Guid identifier, string agencyId, Collection<HistoryEntry> allHistoryEntries, HashSet<Tuple<string, Guid>> visitedItems)
        {
            var key = new Tuple<string, Guid>(agencyId, identifier);
            if (visitedItems.Contains(key))
            {
                return;
            }
            // The key is recorded before fetching, so cycles in BasedOn end and an item that fails
            // is not tried again.
            visitedItems.Add(key);

            try
            {
                // At most 100 versions are taken per item, in the order GetVersionHistory returns
                // them.
                var ids = client.GetVersionHistory(identifier, agencyId)
                    .Select(x => x.CompositeId)
                    .Take(100)
                    .ToIdentifierCollection();

                foreach (IVersionable item in client.GetItems(ids, ChildReferenceProcessing.Instantiate))
                {
                    HistoryEntry entry = new HistoryEntry();
                    entry.Item = item;
                    allHistoryEntries.Add(entry);

                    if (item.BasedOn != null)
                    {
                        foreach (TypedIdTriple basedOn in item.BasedOn.Items)
                        {
                            // Each recursive call has its own catch, so a failure in a based-on
                            // item does not stop this loop.
                            ProcessHistoryForItem(client, basedOn.Identifier, basedOn.AgencyId, allHistoryEntries, visitedItems);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // History that cannot be retrieved is left out.
            }
        }
    }
}
