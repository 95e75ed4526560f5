/*
 * Holds the program settings, kept in settings.json under the current working directory, and the
 * tag definitions stored per folder in tagdef.json. ApplyTagsByPath reads those files from a
 * folder and each of its ancestors into PathTags and records which folders had one. SavePathTags
 * later writes the tags back grouped by folder and deletes the files of recorded folders that no
 * longer have any. This needs ApplyTagsByPath to run first for a folder, so that stale files are
 * known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MediaTagger.Dom
{
    public class Settings
    {
        /// <summary>
        /// A relative name, so it resolves against the process's current directory.
        /// </summary>
        public const string SettingsFileName = "settings.json";
        public const string TagDefFileName = "tagdef.json";

        public string? LastDirectory { get; set; }
        public string LastPath { get; set; } = @"C:\";
        public List<string> LastPaths { get; set; } = new();
        public List<TagDef> Tags { get; set; } = new();
        /// <summary>
        /// Only the shared Tags go into settings.json; folder tags live in their folders'
        /// tagdef.json.
        /// </summary>
        [JsonIgnore]
        public List<TagDef> PathTags { get; set; } = new();

        [JsonIgnore]
        public IEnumerable<TagDef> AllTags => Tags.Union(PathTags);

        public string? OrderType { get; set; }
        public bool SortAscending { get; set; }

        public bool ShuffleShow { get; set; } = true;
        public int SlideShowImageCount { get; set; } = 1;
        public bool SlideShowEffects { get; set; } = true;
        public SlideTransition SlideShowTransition { get; set; } = SlideTransition.Random;
        public bool DarkMode { get; set; } = true;
        public bool ConfirmDelete { get; set; } = true;
        /// <summary>
        /// Address of the update manifest; no update check is made while it is empty.
        /// </summary>
        public string? UpdateManifestUrl { get; set; }

        /// <summary>Folders whose tagdef.json has been written this session, so a tag def that is
        /// removed or no longer applies to a folder can have its stored tag def file deleted.</summary>
        private readonly HashSet<string> _foldersWithTagDefFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Settings()
        {
        }

        public static Settings LoadSettingsFromFile()
        {
            // A missing or unparseable settings file gives the four default tags below; a file
            // that stays locked throws out of Load.
            return JsonFile.Load<Settings>(SettingsFileName) ?? GetDefaultSettings();
        }

        private static Settings GetDefaultSettings() => new()
        {
            Tags = new List<TagDef>
            {
                new() { Name = "Stars", Type = TagType.Stars },
                new() { Name = "Person", Type = TagType.Text },
                new() { Name = "Year", Type = TagType.Numeric },
                new() { Name = "Favorite", Type = TagType.Bool }
            }
        };

        public void SavePathTags()
        {
            // store the tags that have been changed in a tagdef.json to that folder
            List<IGrouping<string, TagDef>> tagsPerFolder = PathTags.Where(x => x.ForDirectory != null).GroupBy(x => x.ForDirectoryString!, StringComparer.OrdinalIgnoreCase).ToList();
            // Tags whose folder no longer exists have a null ForDirectory and are not saved.
            // Folder paths are grouped case-insensitively, so "C:\A" and "c:\a" share one file.
            foreach (var g in tagsPerFolder)
            {
                // this is a folder that stores the tagdef
                SaveItemsForDir(g.Key, g.ToList());
                _foldersWithTagDefFile.Add(g.Key);
            }
            // delete the tagdef.json of folders that no longer contain any tag def
            foreach (string f in _foldersWithTagDefFile.Where(f => !tagsPerFolder.Any(g => g.Key.Equals(f, StringComparison.OrdinalIgnoreCase))).ToList())
            {
                DeleteTagDefFile(f);
                // The folder is forgotten even if its deletion failed, so the deletion is not
                // tried again this session.
                _foldersWithTagDefFile.Remove(f);
            }
        }

        private static void DeleteTagDefFile(string folder)
        {
            FileInfo fi = new FileInfo(Path.Combine(folder, TagDefFileName));
            try
            {
                if (fi.Exists)
                {
                    // A read-only file would refuse deletion, so the flag is cleared first.
                    fi.IsReadOnly = false;
                    fi.Delete();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLog.Warn($"'{fi.FullName}' could not be deleted", ex);
            }
        }

        private void SaveItemsForDir(string folder, IEnumerable<TagDef> items)
        {
            // A save that keeps failing throws out of SavePathTags, and the remaining folders are
            // then not written.
            JsonFile.Save(Path.Combine(folder, TagDefFileName), items);
        }

        public void SaveSettingsToFile()
        {
            JsonFile.Save(SettingsFileName, this);
        }

        public void ApplyTagsByPath(DirectoryInfo di)
        {
            // Both collections are rebuilt, so tags from a previously opened folder do not carry
            // over.
            PathTags.Clear();
            _foldersWithTagDefFile.Clear();
            // Walks from the folder up to the root, so the nearest folder's tags are added first.
            // Example: C:\Pics\2020 reads C:\Pics\2020, then C:\Pics, then C:\.
            while (di != null)
            {
                // A corrupt tagdef.json is moved aside and skipped; a persistently locked one
                // throws out of this method.
                List<TagDef>? items = JsonFile.Load<List<TagDef>>(Path.Combine(di.FullName, TagDefFileName));
                if (items != null)
                {
                    _foldersWithTagDefFile.Add(di.FullName);
                    foreach (var item in items)
                    {
                        item.ForDirectory = di;
                        PathTags.Add(item);
                    }
                }
                di = di.Parent;
            }
        }

    }
}
