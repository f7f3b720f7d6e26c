using System;
using System.Collections.Generic;

namespace TriggerRailgunner
{
    /// <summary>
    /// Remembers one value while it is overridden, and gives it back when the override ends.
    /// Comparing against the last value we applied keeps the restore correct when something
    /// else rewrote the live one in between.
    /// </summary>
    internal sealed class UiOverride<T>
    {
        private bool active;
        private T original;
        private T applied;

        /// <summary>The value to restore to: what was live before we took over.</summary>
        internal T Observe(T current)
        {
            // Recapture the original when idle, or when the live value no longer matches what we
            // applied, since that means something else has rewritten it.
            if (!active || !EqualityComparer<T>.Default.Equals(current, applied)) original = current;
            return original;
        }

        internal void Apply(T current, T value, Action<T> assign)
        {
            // Must run before applied is overwritten, so the comparison uses the previous applied
            // value.
            Observe(current);
            applied = value;
            active = true;
            // Skips the assignment when the live value already equals the override.
            if (!EqualityComparer<T>.Default.Equals(current, value)) assign(value);
        }

        /// <summary>Restores only if we are the ones who changed it.</summary>
        internal void Restore(T current, Action<T> assign)
        {
            if (active && EqualityComparer<T>.Default.Equals(current, applied)) assign(original);
            // State is cleared even when nothing was restored, so the next Apply starts fresh.
            active = false;
            original = default;
            applied = default;
        }
    }
}
