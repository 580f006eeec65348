/*
 * Holds the current theme palette and raises Changed after Apply replaces it with one that differs
 * under Equals.
 */
using System;

namespace RENDAREN.Theming
{
    public sealed class ThemeContext
    {
        public ThemeContext(ThemePalette current)
        {
            ArgumentNullException.ThrowIfNull(current);
            Current = current;
        }

        public ThemePalette Current { get; private set; } = ThemePalette.Light;

        public event EventHandler? Changed;

        public void Apply(ThemePalette next)
        {
            ArgumentNullException.ThrowIfNull(next);
            // Reapplying an equal palette returns early, so handlers never see a change that did
            // not happen.
            if (Equals(Current, next)) return;
            Current = next;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
