/*
 * Keeps the start page's file entries in one list whose order is the order they were added, and
 * derives recent and pinned views by filtering on type each time they are read; those views and
 * DateModified stay out of JSON. AddFileEntry refreshes a file's modified time from disk, leaves
 * an existing pinned entry untouched, moves an existing entry of any other type to the end, and
 * trims recent entries to ten by dropping the earliest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;


namespace ZentaNex.Blazor.ViewConfiguration;

public class StartPageConfiguration
{
    public List<StartPageFileEntry> FileEntries { get; set; } = new();

    const int maximumRecentFiles = 10;

    [JsonIgnore]
    public List<StartPageFileEntry> RecentFiles => FileEntries.Where(x => x.Type == StartPageFileEntryType.Recent).ToList();

    [JsonIgnore]
    public List<StartPageFileEntry> PinnedFiles => FileEntries.Where(x => x.Type == StartPageFileEntryType.Pinned).ToList();

    public void AddFileEntry(StartPageFileEntry entry)
    {
        var fileInfo = new FileInfo(entry.FileName);
        if (fileInfo.Exists)
        {
            entry.DateModified = fileInfo.LastWriteTime;
        }

        // Paths are compared with ordinal, case-sensitive string equality, so one path written in
        // different letter case becomes two entries.
        var existingEntry = FileEntries.FirstOrDefault(x => x.FileName == entry.FileName);
        if (existingEntry != null)
        {
            // If the file is already in the pinned list, don't change 
            // its status.
            if (existingEntry.Type == StartPageFileEntryType.Pinned)
            {
                return;
            }
            else
            {
                FileEntries.Remove(existingEntry);
            }            
        }
       
        FileEntries.Add(entry);

        // If the number of recent entries is greater than X, remove the oldest one.
        if (RecentFiles.Count > maximumRecentFiles)
        {
            // With ten recent entries, adding an eleventh makes the count 11, and the first recent
            // entry in list order, the one added longest ago, is removed, leaving ten.
            var oldestNonPinned = FileEntries.FirstOrDefault(x => x.Type == StartPageFileEntryType.Recent);
            if (oldestNonPinned != null)
            {
                FileEntries.Remove(oldestNonPinned);
            }
        }
    }
}

public class StartPageFileEntry(string FileName, StartPageFileEntryType Type, DateTime? DateModified = null)
{
    public string FileName { get; } = FileName;
    public StartPageFileEntryType Type { get; } = Type;

    [JsonIgnore]
    public DateTime? DateModified { get; set; } = DateModified;
}
