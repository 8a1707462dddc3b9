using System;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Attribute to denote the versioning of a type. Versions are used
    /// in forward/backward compatibility to add new features or upgrade them
    /// to maintain older product binaries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface)]
    public sealed class LicenseVersionAttribute 
        : Attribute
    {
        /// <summary>
        /// Gets or sets the product's version
        /// </summary>
        public int Version { get; set; }
    }
}
