/*
 * Holds one tag name and value, saved under the short JSON keys K and V. Its type is kept in
 * memory only and filled in from the tag definitions.
 */
using System;
using Newtonsoft.Json;

namespace MediaTagger.Dom
{
    public class TaggingsValue
    {
        [JsonProperty("K")]
        public string Name { get; set; } = string.Empty;
        [JsonProperty("V")]
        public string? Value { get; set; }
        [JsonIgnore]
        public TagType Type { get; set; }

        public TaggingsValue()
        {
        }

        /// <summary>
        /// Copies all three members; a null source leaves an empty name, a null value and the
        /// default type.
        /// </summary>
        public TaggingsValue(TaggingsValue? other)
        {
            if (other != null)
            {
                Name = other.Name;
                Value = other.Value;
                Type = other.Type;
            }
        }
    }
}
