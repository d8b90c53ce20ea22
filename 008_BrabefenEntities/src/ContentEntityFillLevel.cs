/*
 * EntityBase's fallback content fill level flags; None when nothing is loaded.
 */
using System;

namespace Brabefen.Entities
{
    [Flags]
    public enum ContentEntityFillLevel
    {
        None = 0,
        Full = 1
    }
}
