// Stand-in for the host program's core library, written from the plug-in's calls.
using System;

namespace LegionArena.Core.Ioc
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PreferredParameterAttribute : Attribute
    {
        public PreferredParameterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
