using System;
namespace BriroLor.Core.Product
{
    /// <summary>
    /// Public-facing constants for the product: name, host, version, release date and
    /// schema versions.
    /// </summary>
    public static class ProductInfo
    {
        /// <summary>Product name.</summary>
        public const string ProductName = "BriroLor";

        /// <summary>Name of the host application.</summary>
        public const string HostName = "Rhino";

        /// <summary>Product version.</summary>
        public const string Version = "0.9.5";

        /// <summary>Release date in <c>MM.DD.YYYY</c> notation.</summary>
        public const string ReleaseDate = "08.18.2026";

        /// <summary>Schema version for the assembly row. Distinct from
        /// <see cref="Version"/>.</summary>
        public const int AssemblySchemaVersion = 1;

        /// <summary>Schema version for the global settings blob. Distinct from
        /// <see cref="Version"/>.</summary>
        public const int GlobalSettingsSchemaVersion = 1;
    }
}
