/*
 * Stores the tag values of one folder in its taggings.json: folder-wide default values, values per
 * file and focus regions per image, with files keyed by their lower-cased name. Load fills in
 * missing collections and gives each file value a type from the current tag definitions. The
 * getters merge stored values with those definitions, and the setters mark the object changed.
 * SaveSettingsToFile writes only when something changed and keeps the mark when writing fails, so
 * a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MediaTagger.Dom
{
    public class Taggings
    {
        public const string TaggingsFileName = "taggings.json";

        /// <summary>
        /// Public fields, which Newtonsoft serializes like the properties.
        /// </summary>
        public List<TaggingsValue> DirectoryTaggings;
        public Dictionary<string, List<TaggingsValue>> FileToTaggings;
        /// <summary>Focus regions chosen for an image, stored like the taggings (file name lower case keyed)</summary>
        public Dictionary<string, List<FocusRegion>> FileToFocus { get; set; } = new();

        public string? LastSelectedFile { get; set; }

        /// <summary>
        /// Not saved, so a freshly loaded object starts as unchanged.
        /// </summary>
        [JsonIgnore]
        public bool IsChanged { get; set; }

        public Taggings()
        {
            DirectoryTaggings = new List<TaggingsValue>();
            FileToTaggings = new Dictionary<string, List<TaggingsValue>>();
            IsChanged = false;
        }

        public static Taggings Load(string directory, IEnumerable<TagDef> tags)
        {
            // A missing or corrupt file gives empty taggings for the folder.
            Taggings? taggings = JsonFile.Load<Taggings>(Path.Combine(directory, TaggingsFileName)) ?? new Taggings();
            // Afterwards every collection is non-null, which the rest of the class relies on.
            if (taggings.DirectoryTaggings == null)
                taggings.DirectoryTaggings = new List<TaggingsValue>();
            if (taggings.FileToTaggings == null)
                taggings.FileToTaggings = new Dictionary<string, List<TaggingsValue>>();
            if (taggings.FileToFocus == null)
                taggings.FileToFocus = new Dictionary<string, List<FocusRegion>>();
            //
            // The type of a tag is not stored in the taggings, so it is fetched from the known
            // tag definitions:
            //
            foreach (var ft in taggings.FileToTaggings)
            {
                // Each file value looks up its definition by name, case-insensitively, and an
                // unknown name becomes Text. Directory values get their types later, in
                // GetDirectoryTaggingValues.
                foreach (TaggingsValue tag in ft.Value)
                {
                    TagDef? td = tags.FirstOrDefault(x => x.Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase));
                    tag.Type = td?.Type ?? TagType.Text;
                }
            }
            return taggings;
        }

        public void SaveSettingsToFile(string directory)
        {
            if (!IsChanged)
                return;
            try
            {
                // JsonFile.Save throws only after its retries, and only then is the failure caught
                // below.
                JsonFile.Save(Path.Combine(directory, TaggingsFileName), this);
                IsChanged = false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // e.g. the folder is locked by a synchronization tool; IsChanged stays set so this is retried
                AppLog.Warn($"Taggings could not be saved to '{directory}' (will be retried)", ex);
            }
        }

        /// <summary>
        /// Returns one entry per tag definition, in definition order. Stored entries are returned
        /// as they are, with their type updated, so editing them changes DirectoryTaggings
        /// directly. Entries for unset tags are new objects that are not added to the store.
        /// </summary>
        public List<TaggingsValue> GetDirectoryTaggingValues(IEnumerable<TagDef> tags)
        {
            List<TaggingsValue> dirTags = DirectoryTaggings;
            List<TaggingsValue> ret = new List<TaggingsValue>();
            foreach (TagDef cur in tags)
            {
                TaggingsValue? item = dirTags.FirstOrDefault(x => x.Name.Equals(cur.Name, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    ret.Add(new TaggingsValue { Name = cur.Name, Value = null, Type = cur.Type });
                else
                {
                    item.Type = cur.Type;
                    ret.Add(item);
                }
            }
            return ret;
        }

        public bool GotTagsForFile(FileInfo fi)
        {
            // Keys are lower-cased with the current culture, matching how entries are stored.
            return FileToTaggings.ContainsKey(fi.Name.ToLower());
        }

        /// <summary>
        /// For each definition, the file's own value is used, else the folder-wide value, else
        /// null. Example: with Year=2019 for the folder and none for the file, the result holds
        /// Year=2019 as a new entry.
        /// </summary>
        public List<TaggingsValue> GetTaggingValues(FileInfo fi, IEnumerable<TagDef> tags)
        {
            if (!FileToTaggings.TryGetValue(fi.Name.ToLower(), out List<TaggingsValue>? fileTags))
                fileTags = new List<TaggingsValue>();
            List<TaggingsValue> ret = new List<TaggingsValue>();
            foreach (var cur in tags)
            {
                TaggingsValue? item = fileTags.FirstOrDefault(x => x.Name.Equals(cur.Name, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    // no value for this image: fall back to the directory default
                    string? value = DirectoryTaggings.FirstOrDefault(x => x.Name.Equals(cur.Name, StringComparison.OrdinalIgnoreCase))?.Value;
                    // This fallback entry is not stored; it becomes the file's own value only if
                    // it is passed back to SetTaggingValues.
                    ret.Add(new TaggingsValue { Name = cur.Name, Value = value, Type = cur.Type });
                }
                else
                    ret.Add(item);
            }
            return ret;
        }

        public void SetTaggingValues(FileInfo fi, List<TaggingsValue> taggings)
        {
            // Empty values and Bool values equal to "False" (compared case-sensitively) are
            // dropped from the caller's list itself. Example: [Stars=3, Favorite=False] keeps only
            // Stars=3 and marks the object changed.
            IsChanged |= taggings.RemoveAll(x => string.IsNullOrEmpty(x.Value) || (x.Type == TagType.Bool && x.Value.Equals(bool.FalseString))) > 0;
            // A remaining value stores the caller's list as the file's entry and always marks a
            // change, even when nothing differs. An empty list removes the file's entry.
            if (taggings.Any())
            {
                FileToTaggings[fi.Name.ToLower()] = taggings;
                IsChanged = true;
            }
            else
            {
                // whether the image actually had a taggings entry
                IsChanged |= FileToTaggings.Remove(fi.Name.ToLower());
            }
        }

        /// <summary>
        /// Collects the distinct non-null values that files use for this tag, in the order first
        /// met, for a drop-down. Folder-wide values are not included.
        /// </summary>
        public List<string> GetItemsForCombo(string curName)
        {
            List<string> ret = new List<string>();
            foreach (KeyValuePair<string, List<TaggingsValue>> ft in FileToTaggings)
                foreach (TaggingsValue tag in ft.Value.Where(x => x.Name.Equals(curName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (tag.Value != null && !ret.Contains(tag.Value))
                    {
                        ret.Add(tag.Value);
                    }
                }
            return ret;
        }

        public void RemoveFile(FileInfo fi)
        {
            // Does not mark the object changed, so the removal is only written with a later
            // change.
            FileToTaggings.Remove(fi.Name.ToLower());
            FileToFocus.Remove(fi.Name.ToLower());
        }

        /// <summary>The stored focus regions of an image (empty when none chosen)</summary>
        public List<FocusRegion> GetFocus(FileInfo fi)
        {
            if (!FileToFocus.TryGetValue(fi.Name.ToLower(), out List<FocusRegion>? regions))
                return new List<FocusRegion>();
            // Returns clones, so editing the result does not change the stored regions.
            return regions.Select(r => r.Clone()).ToList();
        }

        /// <summary>Store the focus regions of an image; an empty list removes the entry</summary>
        public void SetFocus(FileInfo fi, IEnumerable<FocusRegion> regions)
        {
            List<FocusRegion> copy = regions.Select(r => r.Clone()).ToList();
            // An empty list removes the entry. When there was none, the method returns without
            // marking a change.
            if (copy.Count > 0)
                FileToFocus[fi.Name.ToLower()] = copy;
            else if (!FileToFocus.Remove(fi.Name.ToLower()))
                return;
            IsChanged = true;
        }

        /// <summary>Rotate the stored focus regions of an image with its picture (in quarter turns)</summary>
        public void RotateFocus(FileInfo fi, int quarterTurns)
        {
            // An image without regions is left as it is and nothing is marked.
            if (!FileToFocus.TryGetValue(fi.Name.ToLower(), out List<FocusRegion>? regions))
                return;
            // Rotated creates new regions, which replace the stored ones.
            FileToFocus[fi.Name.ToLower()] = regions.Select(r => r.Rotated(quarterTurns)).ToList();
            IsChanged = true;
        }
    }
}
