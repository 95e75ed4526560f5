/*
 * Keeps up to a fixed number of controls of one kind for the grid's tiles, so scrolling hands back and
 * reuses controls instead of creating one for every item. GetControl gives null once all of them
 * are in use. Shrinking the count disposes free controls only where ShrinksByDisposing allows it;
 * otherwise they stay in the pool for later.
 */
namespace MediaTagger.Logic
{
    internal abstract class ControlPool<T> where T : Control
    {
        private readonly Stack<T> _free = new();
        private int _count;
        private int _created;
        private Size _controlSize;

        protected ControlPool(int controlsCount, Size controlSize)
        {
            _controlSize = controlSize;
            UpdateControlsCount(controlsCount);
        }

        /// <summary>Makes a new control of ControlSize for the pool.</summary>
        protected abstract T CreateControl();

        /// <summary>Whether free controls above a smaller count are disposed.</summary>
        protected virtual bool ShrinksByDisposing => true;

        /// <summary>The size every control gets when it is handed out; free controls take it at once.</summary>
        public Size ControlSize
        {
            get => _controlSize;
            set
            {
                _controlSize = value;
                foreach (var control in _free)
                    control.Size = value;
            }
        }

        /// <summary>A free control, a new one while fewer than the count exist, else null.</summary>
        public T? GetControl()
        {
            T control;
            if (_free.Count > 0)
                control = _free.Pop();
            else if (_created < _count)
            {
                control = CreateControl();
                _created++;
            }
            else
                return null;
            control.Size = _controlSize;
            control.Location = Point.Empty;
            return control;
        }

        public void FreeControl(T control)
        {
            if (_free.Contains(control))
                return;
            if (_created > _count && ShrinksByDisposing)
            {
                _created--;
                control.Dispose();
                return;
            }
            _free.Push(control);
        }

        /// <summary>Sets how many controls the pool holds, disposing free ones above it; new ones are made on demand.</summary>
        public void UpdateControlsCount(int count)
        {
            _count = Math.Max(0, count);
            while (ShrinksByDisposing && _created > _count && _free.Count > 0)
            {
                _free.Pop().Dispose();
                _created--;
            }
        }
    }
}
