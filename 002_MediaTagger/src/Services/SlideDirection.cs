/*
 * Four screen directions, numbered 0 to 3 in declared order.
 */
using MediaTagger.Dom;

namespace MediaTagger.Services;

public enum SlideDirection
{
	Left,
	Right,
	Up,
	Down
}
