/*
 * Kinds of tag value: stars, text, number, true/false, or text picked from the values already used.
 */
namespace MediaTagger.Dom;

public enum TagType
{
	Stars,
	Text,
	Numeric,
	Bool,
	Combo
}
