/*
 * Chooses the file sort key: name or last write time.
 */
namespace MediaTagger.Dom;

public enum OrderFilesBy
{
	Name,
	LastWrite
}
