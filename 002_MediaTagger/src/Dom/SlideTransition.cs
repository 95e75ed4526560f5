/*
 * Transition effects between slides; Random is fixed at 100, apart from the effects numbered 0 to
 * 7.
 */
namespace MediaTagger.Dom;

public enum SlideTransition
{
	None,
	FadeThroughBlack,
	Crossfade,
	SlideIn,
	Push,
	ZoomIn,
	Wipe,
	Circle,
	Random = 100
}
