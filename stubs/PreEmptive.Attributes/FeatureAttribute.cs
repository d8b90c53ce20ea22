// Stand-in for the PreEmptive Analytics instrumentation attributes (PreEmptive.Attributes); marks a method as a tracked feature and keeps what the mark says.
using System;

namespace PreEmptive.Attributes
{
    /// <summary>
    /// Names the feature a method stands for. The instrumentation that would report it is not part of
    /// this stand-in, so the attribute only carries its values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
    public sealed class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Which method arguments extend the feature key; "*" means all of them.
        /// </summary>
        public string ExtendedKeyMethodArguments { get; set; }
    }
}
