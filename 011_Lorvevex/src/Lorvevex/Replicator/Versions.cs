/*
 * Holds named System.Version thresholds, parsed from dotted strings when the class is first used,
 * for other code in the assembly to compare against.
 */
using System;

namespace Lorvevex.Replicator
{
    class Versions
    {
        public static Version DebugVersion = new Version("5.0.0.0");
        public static Version ClaimsBasedAuthVersion = new Version("4.1.3135.0");
        public static Version AdaptiveModeVersion = new Version("5.0.0.0");
        public static Version XMLPackageFormatVersion = new Version("7.1.10380.0");
        public static Version AdaptiveCascadePackage2Version = new Version("7.1.0.0");
        public static Version XMLFullPackageFormatVersion = new Version("7.2.0.0");
    }
}
