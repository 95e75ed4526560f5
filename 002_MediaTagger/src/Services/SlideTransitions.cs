/*
 * Lists the transition kinds offered in the interface, with their display names, and turns the
 * chosen kind into a concrete step at each slide change. Resolve replaces Random with a concrete
 * kind other than the previous one, replaces undefined values with Crossfade, and draws one of
 * four directions. Ease maps linear progress to a curve that starts and ends slowly.
 */
using MediaTagger.Dom;

namespace MediaTagger.Services;

/// <summary>Describes <em>how an image appears</em> (image N replaces image N-1)</summary>
public readonly record struct SlideTransitionStep(SlideTransition Kind, SlideDirection Direction);

/// <summary>Metadata and helpers for <see cref="SlideTransition"/>.</summary>
public static class SlideTransitions
{
    public const double Seconds = 1.0;

    /// <summary>Transition options offered per slide.</summary>
    public static IReadOnlyList<SlideTransition> All { get; } = new[]
    {
        SlideTransition.None,
        SlideTransition.FadeThroughBlack,
        SlideTransition.Crossfade,
        SlideTransition.SlideIn,
        SlideTransition.Push,
        SlideTransition.ZoomIn,
        SlideTransition.Wipe,
        SlideTransition.Circle,
        SlideTransition.Random
    };

    /// <summary>
    /// Values not listed fall back to the enum's own name.
    /// </summary>
    public static string DisplayName(SlideTransition kind) => kind switch
    {
        SlideTransition.None => "None (cut)",
        SlideTransition.FadeThroughBlack => "Fade through black",
        SlideTransition.Crossfade => "Crossfade",
        SlideTransition.SlideIn => "Slide in",
        SlideTransition.Push => "Push",
        SlideTransition.ZoomIn => "Zoom in",
        SlideTransition.Wipe => "Wipe",
        SlideTransition.Circle => "Circle",
        SlideTransition.Random => "Random",
        _ => kind.ToString()
    };

	/// <summary>The kinds <see cref="SlideTransition.Random"/> picks from.</summary>
	private static readonly SlideTransition[] Concrete = new[]
	{
		SlideTransition.FadeThroughBlack, SlideTransition.Crossfade, SlideTransition.SlideIn,
		SlideTransition.Push, SlideTransition.ZoomIn, SlideTransition.Wipe, SlideTransition.Circle
	};

	/// <summary>
	/// Used when Resolve is given no Random. A caller can pass its own, for example a seeded one,
	/// to get a repeatable sequence.
	/// </summary>
	private static readonly Random SharedRandom = new();

	/// <summary><paramref name="previous"/> avoids showing the same kind twice in a row.</summary>
	public static SlideTransitionStep Resolve(SlideTransition kind, SlideTransition previous = SlideTransition.None, Random? random = null)
	{
		var rng = random ?? SharedRandom;
		if (kind == SlideTransition.Random)
		{
			// Excluding previous means Random never gives the same concrete kind twice in a row.
			// When previous is None or Random, all seven kinds remain.
			var others = Concrete.Where(k => k != previous).ToArray();
			kind = others[rng.Next(others.Length)];
		}
		else if (!Enum.IsDefined(kind))
			kind = SlideTransition.Crossfade;

		// A direction is drawn for every kind, including None, by casting a value from 0 to 3 to
		// SlideDirection. For Random this is the second draw from rng.
		return new SlideTransitionStep(kind, (SlideDirection)rng.Next(4));
	}

	/// <summary>
	/// Smooth acceleration of a progress value clamped to [0, 1].
	/// </summary>
	public static double Ease(double u)
	{
		u = Math.Clamp(u, 0, 1);
		// This computes 3u² − 2u³, whose slope is zero at 0 and 1. For example, 0.25 gives 0.15625
		// and 0.5 gives 0.5.
		return u * u * (3 - 2 * u);
	}
}
