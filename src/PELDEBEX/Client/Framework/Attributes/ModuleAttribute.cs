using System;

namespace PELDEBEX.Client.Framework.Attributes
{
    /// <summary>Makes a class a module of the given name; ModuleInfoCollection finds it.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ModuleAttribute : Attribute
    {
        public ModuleAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}
