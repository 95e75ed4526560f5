/*
 * Defines a tag by its type, name and optional parent. For a tag read from a folder's tagdef.json,
 * it also keeps that folder, in memory only.
 */
using Newtonsoft.Json;
using System.IO;

namespace MediaTagger.Dom
{
    /// <summary>
    /// Tags are usually defined in the settings, but they can also be defined for a directory.
    /// In that case the tag definition is stored in a file "tagdef.json" in the directory
    /// (this is stored in the "ForDirectory" property to be able to delete it in the tagdef.json
    /// in case the definition was deleted by the user.)
    /// </summary>
    public class TagDef
    {
        public TagType Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Parent { get; set; }

        /// <summary>
        /// Neither folder property is written, so the folder is filled in by ApplyTagsByPath when
        /// the tags are read.
        /// </summary>
        [JsonIgnore]
        public string? ForDirectoryString
        {
            get => ForDirectory?.FullName;
            set
            {
                // A path of a folder that no longer exists leaves ForDirectory null, and
                // SavePathTags then does not save the tag.
                if (!string.IsNullOrEmpty(value))
                {
                    ForDirectory = new DirectoryInfo(value);
                    if (!ForDirectory.Exists) ForDirectory = null;
                }
                else
                {
                    ForDirectory = null;
                }
            }
        }

        [JsonIgnore]
        public DirectoryInfo? ForDirectory { get; set; }
    }
}
