/*
 * Adds a "Data files" option-list change for physical instances, on top of the generic field
 * comparison. Files are first matched by location, taken from the URI, else the path, else the
 * readable text. Unmatched removed and added files are then paired by position and compared as
 * modifications. Files left over after pairing become Added or Removed options. Matched pairs give
 * a Modified option only when their description text differs, and no field change is added when no
 * options result.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Richer field comparison for physical instances (data files as an ordered multi-value field).
    /// </summary>
    public class PhysicalInstanceFieldComparer : IFieldComparer
    {
        public void Compare(ChangeNode node, IVersionable oldItem, IVersionable newItem)
        {
            GenericFieldComparer.Instance.Compare(node, oldItem, newItem);

            var oldPhysical = oldItem as PhysicalInstance;
            var newPhysical = newItem as PhysicalInstance;
            if (oldPhysical == null || newPhysical == null)
            {
                return;
            }

            CompareFileIdentifications(node, oldPhysical, newPhysical);
        }

        private static void CompareFileIdentifications(ChangeNode node
            , PhysicalInstance oldInstance
            , PhysicalInstance newInstance)
        {
            var oldFiles = ListFiles(oldInstance);
            var newFiles = ListFiles(newInstance);
            var optionChanges = new List<OptionChange>();

            // Marking each matched old file stops it from matching a second new file that has the
            // same location.
            var oldMatched = new bool[oldFiles.Count];
            var addedFiles = new List<DataFileIdentification>();

            foreach (var newFile in newFiles)
            {
                var key = GetLocation(newFile);
                var oldIdx = -1;
                // A file with a blank location is never matched by key, so it goes to the added
                // list and may still be paired by position later.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    for (var i = 0; i < oldFiles.Count; i++)
                    {
                        if (oldMatched[i])
                        {
                            continue;
                        }

                        if (string.Equals(GetLocation(oldFiles[i]), key, StringComparison.Ordinal))
                        {
                            oldIdx = i;
                            break;
                        }
                    }
                }

                if (oldIdx < 0)
                {
                    addedFiles.Add(newFile);
                    continue;
                }

                oldMatched[oldIdx] = true;
                // A matched pair yields a Modified option only when the description differs, which
                // covers the readable location and the master and public flags.
                AddModifiedIfDifferent(optionChanges, oldFiles[oldIdx], newFile);
            }

            var removedFiles = new List<DataFileIdentification>();
            for (var i = 0; i < oldFiles.Count; i++)
            {
                if (!oldMatched[i])
                {
                    removedFiles.Add(oldFiles[i]);
                }
            }

            // Removed and added files are paired in order. For example, 2 removed and 3 added give
            // two pairs compared as modifications, each named after the new file, and one
            // remaining Added option.
            var pairCount = Math.Min(removedFiles.Count, addedFiles.Count);
            for (var i = 0; i < pairCount; i++)
            {
                AddModifiedIfDifferent(optionChanges, removedFiles[i], addedFiles[i]);
            }

            for (var i = pairCount; i < addedFiles.Count; i++)
            {
                optionChanges.Add(new OptionChange
                {
                    Kind = FieldChangeKind.Added,
                    Value = GetShortName(addedFiles[i]),
                    NewLabel = Describe(addedFiles[i])
                });
            }

            for (var i = pairCount; i < removedFiles.Count; i++)
            {
                optionChanges.Add(new OptionChange
                {
                    Kind = FieldChangeKind.Removed,
                    Value = GetShortName(removedFiles[i]),
                    OldLabel = Describe(removedFiles[i])
                });
            }

            // When nothing differs, no "Data files" entry is added at all.
            if (optionChanges.Count == 0)
            {
                return;
            }

            // The field as a whole counts as added when there were no files before,
            // removed when there are none now, and modified otherwise.
            var kind = FieldChangeKind.Modified;
            // For example, no old files and two new ones make the whole field Added.
            if (oldFiles.Count == 0)
            {
                kind = FieldChangeKind.Added;
            }
            else if (newFiles.Count == 0)
            {
                kind = FieldChangeKind.Removed;
            }

            var fieldChange = ComparisonValues.AddFieldChange(node.FieldChanges
                , "Data files"
                , kind
                , FieldChangeStyle.Options);
            // Options appear in this order: matched modifications in new-file order, then paired
            // modifications, then added files, then removed files.
            fieldChange.OptionChanges.AddRange(optionChanges);
        }

        private static void AddModifiedIfDifferent(List<OptionChange> optionChanges
            , DataFileIdentification oldFile
            , DataFileIdentification newFile)
        {
            var oldText = Describe(oldFile);
            var newText = Describe(newFile);
            // Descriptions are compared with ordinal string equality, so any text difference,
            // including case, counts as a modification.
            if (oldText == newText)
            {
                return;
            }

            optionChanges.Add(new OptionChange
            {
                Kind = FieldChangeKind.Modified,
                Value = GetShortName(newFile),
                OldLabel = oldText,
                NewLabel = newText
            });
        }

        private static List<DataFileIdentification> ListFiles(PhysicalInstance instance)
        {
            var files = new List<DataFileIdentification>();
            foreach (var file in instance.FileIdentifications)
            {
                if (file != null)
                {
                    files.Add(file);
                }
            }

            return files;
        }

        /// <summary>
        /// The short name is the text after the last forward or back slash, so "data/wave1.csv"
        /// gives "wave1.csv". A trailing slash returns the whole location, and a blank location
        /// gives "File".
        /// </summary>
        private static string GetShortName(DataFileIdentification file)
        {
            var location = GetLocation(file);
            if (string.IsNullOrWhiteSpace(location))
            {
                return "File";
            }

            var slash = location.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0 && slash < location.Length - 1)
            {
                return location.Substring(slash + 1);
            }

            return location;
        }

        /// <summary>
        /// Builds the location, or "File" when blank, and adds the readable location after a dash
        /// when it differs from the location, then the master and public markers. For example, path
        /// "a.csv", readable "Main" and master give "a.csv — Main (master)".
        /// </summary>
        private static string Describe(DataFileIdentification file)
        {
            var location = GetLocation(file);
            var core = string.IsNullOrWhiteSpace(location) ? "File" : location;
            var readable = ComparisonValues.GetBestPlainText(file.HumanReadableLocation);
            if (!string.IsNullOrWhiteSpace(readable)
                && !string.Equals(readable, location, StringComparison.Ordinal))
            {
                core += " — " + readable;
            }

            if (file.IsMaster)
            {
                core += " (master)";
            }

            if (file.IsPublic)
            {
                core += " (public)";
            }

            return core;
        }

        /// <summary>
        /// The URI takes precedence, then a non-blank path, then the best plain text of the
        /// readable location. The result can be blank when none of these is set.
        /// </summary>
        private static string GetLocation(DataFileIdentification file)
        {
            if (file.Uri != null)
            {
                return file.Uri.ToString();
            }

            if (!string.IsNullOrWhiteSpace(file.Path))
            {
                return file.Path;
            }

            return ComparisonValues.GetBestPlainText(file.HumanReadableLocation);
        }
    }
}
