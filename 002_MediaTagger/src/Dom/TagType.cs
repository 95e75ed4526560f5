/*
 * Kinds of tag value: stars, text, number or true/false.
 */
namespace MediaTagger.Dom;

public enum TagType
{
	Stars,
	Text,
	Numeric,
	Bool
}
