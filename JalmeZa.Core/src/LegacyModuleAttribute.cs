/*
 * Marks a class, at most once and not passed on to subclasses, with a name kept as given.
 */
using System;

namespace JalmeZa.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class LegacyModuleAttribute : Attribute
    {
        public string Name { get; }

        public LegacyModuleAttribute(string name)
        {
            Name = name;
        }
    }
}
