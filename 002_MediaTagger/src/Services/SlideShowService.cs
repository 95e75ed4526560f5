/*
 * Holds the timing and play order of a slideshow over a ListView's items. The timer is one-shot,
 * so each Start raises Tick once and the caller must call Start again for the next step. With
 * shuffle on, ShuffledIndex holds a random order of ListView indexes and CurrentShuffleIndex is
 * the position in that order. Rebuild, RestartShuffleAt, GetGroup, GetNextIndex and RemoveIndex
 * all move that position, so they must be called whenever the list or the selection changes. With
 * shuffle off, the next index is worked out from the ListView's first selected item.
 */
using System.Timers;

namespace MediaTagger.Services;

/// <summary>Timer driven browsing of the current list.</summary>
public class SlideShowService : IDisposable
{
	/// <summary>True while the timer is ticking.</summary>
	public bool IsRunning => _timer.Enabled;

	/// <summary>True while the slideshow is shown full screen. Max N only applies then.</summary>
	public bool IsActive { get; set; }

	/// <summary>
	/// Rebuild fills ShuffledIndex only while this is true, so set it before calling Rebuild;
	/// changing it alone does not reorder anything.
	/// </summary>
	public bool ShuffleEnabled { get; set; }

	/// <summary>Images moved at once, between 1 and 6.</summary>
	public int ImagesPerStep
	{
		get => _imagesPerStep;
		// Out-of-range values are pulled in rather than rejected: 0 becomes 1 and 9 becomes 6.
		set => _imagesPerStep = Math.Clamp(value, 1, 6);
	}

	/// <summary>
	/// No SynchronizingObject is set, so Tick handlers run on a thread-pool thread rather than the
	/// UI thread.
	/// </summary>
	private readonly System.Timers.Timer _timer = new() { AutoReset = false };
	private int _imagesPerStep = 1;

	public event ElapsedEventHandler Tick
	{
		add => _timer.Elapsed += value;
		remove => _timer.Elapsed -= value;
	}

	/// <summary>Seconds between steps.</summary>
	public double IntervalSeconds
	{
		get => _timer.Interval / 1000.0;
		// The timer rejects an interval of 0 or less with an ArgumentException.
		set => _timer.Interval = value * 1000.0;
	}

	/// <summary>Images shown during the current step. 1 unless <see cref="ImagesPerStep"/> is greater.</summary>
	public int CurrentGroupSize { get; set; } = 1;

	/// <summary>
	/// Maps a shuffle position to a ListView index. It is empty while shuffle is off.
	/// </summary>
	public List<int> ShuffledIndex { get; } = new();

	/// <summary>
	/// -1 means there is no current position in the shuffled order.
	/// </summary>
	public int CurrentShuffleIndex { get; private set; } = -1;

    public SlideShowService(double intervalSeconds = 5)
    {
        _timer.Interval = intervalSeconds * 1000.0;
    }

	public void Start() => _timer.Start();

	public void Stop() => _timer.Stop();

	/// <summary>Shuffles the order of <paramref name="itemCount"/> items anew. The position is 0 when there is a current item.</summary>
	public void Rebuild(int itemCount, int currentIndex)
	{
		ShuffledIndex.Clear();

		if (!ShuffleEnabled)
		{
			CurrentShuffleIndex = -1;
			return;
		}

		for (int i = 0; i < itemCount; i++)
			ShuffledIndex.Add(i);
		Shuffle(ShuffledIndex);

		// Position 0 holds a random item, not currentIndex; RestartShuffleAt swaps the chosen item
		// to the front.
		CurrentShuffleIndex = currentIndex >= 0 ? 0 : -1;
	}

	/// <summary>Returns the ListView index of the image to show next, or -1 at the end.</summary>
	public int GetNextIndex(ListView listView, bool forward = true)
	{
		if (listView.SelectedItems.Count == 0)
			return -1;

		// Forward skips the group just shown, and backward jumps a whole step. For example, with
		// ImagesPerStep 3 and a last group of 2, forward moves 2 and backward moves 3.
		int step = IsActive && ImagesPerStep > 1
			? (forward ? Math.Max(1, CurrentGroupSize) : ImagesPerStep)
			: 1;

		if (ShuffleEnabled)
		{
			// Going backward from position 0 stays at 0 and returns the first shuffled item again.
			if (forward) CurrentShuffleIndex += step;
			else if (CurrentShuffleIndex > 0) CurrentShuffleIndex = Math.Max(0, CurrentShuffleIndex - step);

			if (CurrentShuffleIndex < ShuffledIndex.Count)
				return ShuffledIndex[CurrentShuffleIndex];

			// The position moves back onto the last valid entry, so a later backward step still
			// works.
			CurrentShuffleIndex -= step;
			return -1;
		}

		int selectedIndex = listView.Items.IndexOf(listView.SelectedItems[0]);
		if (forward)
			return selectedIndex + step;
		// Going backward from index 2 with step 3 gives 0, and from index 0 it gives -1.
		return selectedIndex <= 0 ? selectedIndex - 1 : Math.Max(0, selectedIndex - step);
	}

	/// <summary>The step's images: the current one first, then the ones following it in play order,
	/// up to the step size, as long as neighbours may be joined and there are any.</summary>
	public List<int> GetGroup(int itemCount, int primaryIndex, Func<int, bool> canJoin)
	{
		var group = new List<int>();
		if (primaryIndex < 0 || primaryIndex >= itemCount)
			return group;

		group.Add(primaryIndex);
		// A primary that cannot join gets no neighbours, even when ImagesPerStep is greater than
		// 1.
		if (ImagesPerStep <= 1 || !canJoin(primaryIndex))
			return group;

		int position;
		if (ShuffleEnabled)
		{
			// Neighbours follow the shuffled order from the primary's position. Moving
			// CurrentShuffleIndex here lets the next GetNextIndex continue after this group.
			position = ShuffledIndex.IndexOf(primaryIndex);
			if (position < 0) return group;
			CurrentShuffleIndex = position;
		}
		else position = primaryIndex;

		// The group stops at the first neighbour that cannot join; it does not skip over it.
		// Unshuffled, with primary 4, 6 items and 3 per step, the group is [4, 5].
		while (group.Count < ImagesPerStep)
		{
			position++;
			int next = ShuffleEnabled
				? (position < ShuffledIndex.Count ? ShuffledIndex[position] : -1)
				: (position < itemCount ? position : -1);

			if (next < 0 || !canJoin(next))
				break;

			group.Add(next);
		}

		return group;
	}

	/// <summary>Reshuffles after a manual selection so the order continues from there. The selected
	/// image is moved to the first position.</summary>
	public void RestartShuffleAt(int itemCount, int listViewIndex)
	{
		if (!ShuffleEnabled || listViewIndex < 0 || listViewIndex >= itemCount)
			return;

		Rebuild(itemCount, listViewIndex);

		// After Rebuild the order is random, so the selected item is swapped to position 0. The
		// rest of the order stays random.
		int found = ShuffledIndex.IndexOf(listViewIndex);
		if (found > 0)
		{
			(ShuffledIndex[0], ShuffledIndex[found]) = (ShuffledIndex[found], ShuffledIndex[0]);
		}
		CurrentShuffleIndex = 0;
	}

	/// <summary>ListView index of the item the shuffle is currently at, -1 without shuffle.</summary>
	public int CurrentListViewIndex => CurrentShuffleIndex < 0 || CurrentShuffleIndex >= ShuffledIndex.Count ? -1 : ShuffledIndex[CurrentShuffleIndex];

	/// <summary>An item was removed from the list.</summary>
    public void RemoveIndex(int removedListViewIndex)
    {
        int shuffleIndex = ShuffledIndex.IndexOf(removedListViewIndex);
        if (shuffleIndex >= 0)
        {
            ShuffledIndex.RemoveAt(shuffleIndex);
            // A removed entry before the current position shifts it down by one, so it still
            // points at the same item.
            if (shuffleIndex < CurrentShuffleIndex)
                CurrentShuffleIndex--;
        }

        for (int i = 0; i < ShuffledIndex.Count; i++)
        {
            // ListView items after the removed one move up by one, so every stored index above it
            // is lowered. For example, 5 becomes 4 when 3 is removed.
            if (ShuffledIndex[i] > removedListViewIndex)
                ShuffledIndex[i]--;
        }

        // If the list becomes empty, this sets the position to -1.
        if (CurrentShuffleIndex > ShuffledIndex.Count - 1)
            CurrentShuffleIndex = ShuffledIndex.Count - 1;
	}

	private static readonly Random _rng = new();

	private static void Shuffle(List<int> list)
	{
		// Fisher–Yates
		for (int i = list.Count - 1; i > 0; i--)
		{
			// Next(i + 1) returns a value from 0 to i inclusive, so an element may stay where it
			// is.
			int j = _rng.Next(i + 1);
			(list[j], list[i]) = (list[i], list[j]);
		}
	}

	public void Dispose() => _timer.Dispose();
}
