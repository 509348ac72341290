using System;

namespace Renvalia.SolidWorksAddin
{
    /// <summary>
    /// Add-in metadata that RegisterFunction writes to the registry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SwAddinAttribute : Attribute
    {
        /// <summary>
        /// Written to the AddIns key; null becomes an empty string.
        /// </summary>
        public string Description { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Decides the 1 or 0 written under AddInsStartup.
        /// </summary>
        public bool LoadAtStartup { get; set; }
    }
}
