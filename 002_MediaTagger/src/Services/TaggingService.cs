/*
 * Keeps one Taggings object for the directory last loaded and uses the tag list from Settings to
 * read values. The interface reads merged values for a selection, writes whole sets or a single
 * tag per file, and tests files against a filter. All edits stay in memory until SaveTaggings
 * writes them. LoadTaggings replaces the whole object, so any earlier edits not yet saved are
 * dropped.
 */
using MediaTagger.Dom;

namespace MediaTagger.Services;

/// <summary>Loads, edits and saves the tags belonging to one directory.</summary>
public class TaggingService
{
    public Settings Settings { get; }

    public Taggings Taggings { get; private set; } = new();

    public TaggingService(Settings settings)
    {
        Settings = settings;
    }

    public string? LoadedDirectory { get; private set; }

    /// <summary>Loads the tags from the file of the directory, discarding unsaved changes.</summary>
    public void LoadTaggings(string directory)
    {
        Taggings = Taggings.Load(directory, Settings.AllTags);
        // If Taggings.Load throws, this line is never reached, and the previous Taggings and
        // LoadedDirectory stay as they were.
        LoadedDirectory = directory;
    }

    /// <summary>Writes the tags back into the file of the directory.</summary>
    public void SaveTaggings(string directory)
    {
        // The target comes from the argument, not from LoadedDirectory.
        Taggings.SaveSettingsToFile(directory);
    }

    /// <summary>Tag values for some files, with values that differ between them blanked.
    /// Directory tags when <paramref name="directoryTaggings"/> is set.</summary>
    public List<TaggingsValue> GetMergedTaggings(IEnumerable<FileInfo> files, bool directoryTaggings = false)
    {
        if (directoryTaggings)
            return Taggings.GetDirectoryTaggingValues(Settings.AllTags);

        // The first file gives the starting list; each later file can only blank entries in it.
        // With no files, the loop never runs and null is returned.
        List<TaggingsValue>? all = null;
        foreach (var fi in files)
        {
            var current = Taggings.GetTaggingValues(fi, Settings.AllTags);
            if (all == null)
            {
                all = current.Select(d => new TaggingsValue(d)).ToList();
                continue;
            }

            foreach (var tag in current)
            {
                var existing = all.FirstOrDefault(x => x.Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase));
                // A blanked value stays blank. For example, "red", "red", "blue" ends as null. The
                // comparison is case-sensitive, and tags missing from the first file's list are
                // not considered.
                if (existing != null && existing.Value != null && existing.Value != tag.Value)
                    existing.Value = null; // conflict: show empty
            }
        }

        return all!;
    }

    /// <summary>Overwrites the tags of every file with copies of the given values. Empty values are stored
    /// as empty rather than skipped, which is what clearing a tag for <em>every</em> selected image needs.</summary>
    public void SetTaggingsForFiles(IEnumerable<FileInfo> files, List<TaggingsValue> taggings)
    {
        foreach (var fi in files)
            Taggings.SetTaggingValues(fi, new List<TaggingsValue>(taggings.Select(t => new TaggingsValue(t))));
    }

    /// <summary>Changes only this tag, keeps the rest. An empty value clears it for the file.</summary>
    public void SetTagForFiles(IEnumerable<FileInfo> files, string tagName, string value)
    {
        foreach (var fi in files)
        {
            var current = Taggings.GetTaggingValues(fi, Settings.AllTags)
                .Select(v => new TaggingsValue(v)).ToList();

            var entry = current.FirstOrDefault(x => x.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase));
            // If the tag name is not among the file's values, that file is left unchanged.
            if (entry == null)
                continue;

            entry.Value = value;
            Taggings.SetTaggingValues(fi, current);
        }
    }

    /// <summary>
    /// Keeps only the set tags. Does not save, that is <see cref="SaveTaggings"/>.
    /// </summary>
    public void SetDirectoryTaggings()
    {
        // Entries with a null or empty value are dropped from the directory tags. IsChanged is
        // then set.
        Taggings.DirectoryTaggings.RemoveAll(x => string.IsNullOrEmpty(x.Value));
        Taggings.IsChanged = true;
    }

    /// <summary>Removes the tags of the file.</summary>
    public void RemoveFile(FileInfo fi)
    {
        Taggings.RemoveFile(fi);
    }

    /// <summary>True when the file matches every entry of the filter; no filter matches everything.
    /// The media type and whether the file has any tags are filtered by their own keys.</summary>
    public bool FileMatchesFilter(FileInfo fi, Dictionary<string, List<string>>? filter)
    {
        if (filter == null)
            return true;

        var fileTags = Taggings.GetTaggingValues(fi, Settings.AllTags);
        foreach (var kvp in filter)
        {
            if (kvp.Key == MediaTypeFilterKey)
            {
                // Any file that is not an image counts as a video. The list is searched for the
                // enum name, case-sensitively.
                var mediaType = FileService.IsImageFile(fi) ? MediaType.Image : MediaType.Video;
                if (kvp.Value.Contains(mediaType.ToString()))
                    continue;
                return false;
            }

            if (kvp.Key == AnyTagsFilterKey)
            {
                // bool.ToString gives "True" or "False". Because the comparison ignores case, a
                // filter value of "true" also matches.
                var hasTags = Taggings.GotTagsForFile(fi).ToString();
                if (kvp.Value.Any(v => string.Equals(v, hasTags, StringComparison.OrdinalIgnoreCase)))
                    continue;
                return false;
            }

            var fileTag = fileTags.FirstOrDefault(x => x.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));
            // The file's value must be one of the listed values. A tag the file lacks gives null,
            // which matches only a list containing null; a null list never matches.
            if (!(kvp.Value?.Contains(fileTag?.Value) ?? false))
                return false;
        }

        return true;
    }

    // Filter keys that are not tag names.
    public const string MediaTypeFilterKey = "MediaType";
    public const string AnyTagsFilterKey = "AnyTags";

    public List<string> GetComboItems(string tagName)
    {
        return Taggings.GetItemsForCombo(tagName);
    }
}
