using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BriroLor.Core.Product;

namespace BriroLor.Core.Assemblies
{
    /// <summary>
    /// The assembly record stored on each placed assembly. A new record has usable defaults: the
    /// current schema and product version, a fresh AssemblyId, type TRUSS_ASSEMBLY and no
    /// parameters. Each truss family keeps its own data under its key in Parameters (Common trusses
    /// under "commonTruss").
    /// </summary>
    public sealed class TalbelixAssemblyData
    {
        public int SchemaVersion { get; set; } = ProductInfo.AssemblySchemaVersion;
        public string GeneratorVersion { get; set; } = ProductInfo.Version;
        public Guid AssemblyId { get; set; } = Guid.NewGuid();
        public string AssemblyType { get; set; } = "TRUSS_ASSEMBLY";
        public string TrussFamily { get; set; } = string.Empty;
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
        public Dictionary<string, JsonElement> Parameters { get; set; } = new();

        /// <summary>
        /// Members written by another version that this one does not know; they are kept and
        /// written back unchanged.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}
