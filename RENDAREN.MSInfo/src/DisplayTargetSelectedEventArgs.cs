/*
 * Wraps one DisplayTarget as event data, exposing it through a read-only property.
 */
using System;

namespace RENDAREN.MSInfo
{
    public sealed class DisplayTargetSelectedEventArgs : EventArgs
    {
        public DisplayTargetSelectedEventArgs(DisplayTarget target)
        {
            Target = target;
        }

        /// <summary>
        /// Set only in the constructor, so handlers cannot reassign it.
        /// </summary>
        public DisplayTarget Target { get; }
    }
}
