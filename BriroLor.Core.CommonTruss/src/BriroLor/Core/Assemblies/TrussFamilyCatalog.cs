/*
 * Holds a fixed, ordered list of truss family definitions and looks one up by its id. Find walks
 * the All list from the start and returns the first entry whose Id matches, ignoring case. If
 * nothing matches it returns null. The list is built once, when the class is first used, and
 * nothing here changes it afterwards.
 */
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.Assemblies
{
    /// <summary>
    /// Static catalog of the 24 known truss families. COMMON is first.
    /// </summary>
    /// <remarks>
    /// The image filenames are asset names and must not be renamed.
    /// </remarks>
    public static class TrussFamilyCatalog
    {
        /// <summary>
        /// Ids are compared with ordinal, case-insensitive matching, so Find("scissor") and
        /// Find("Scissor") both return the SCISSOR entry. Only the Id is checked, never
        /// DisplayName, so Find("Tail Bearing") returns null while Find("tail_bearing") finds the
        /// entry. A null or unknown id matches no entry, and the result is then null. Callers must
        /// check for null before using the result.
        /// </summary>
        public static TrussFamilyDefinition Find(string id)
            => All.FirstOrDefault(f => string.Equals(f.Id, id, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Every entry sets Implemented to false, so code that filters on that flag finds no family
        /// enabled. Find returns the first match in this order, so if two entries ever shared an
        /// Id, only the earlier one could be found. Each ImageFile differs from its Id in spelling,
        /// so neither value can be derived from the other.
        /// </summary>
        public static IReadOnlyList<TrussFamilyDefinition> All { get; } =
        [
            new TrussFamilyDefinition("COMMON",          "Common",             "COMMON_TRUSS.png",          Implemented: false),
            new TrussFamilyDefinition("ATTIC",           "Attic",              "ATTIC_TRUSS.png",           Implemented: false),
            new TrussFamilyDefinition("MONOPITCH",       "Monopitch",          "MONO_PITCH_TRUSS.png",      Implemented: false),
            new TrussFamilyDefinition("SCISSOR",         "Scissor",            "SCISSOR_TRUSS.png",         Implemented: false),
            new TrussFamilyDefinition("TAIL_BEARING",    "Tail Bearing",       "TAIL_BEARING_TRUSS.png",    Implemented: false),
            new TrussFamilyDefinition("DUAL_PITCH",      "Dual Pitch",         "DUAL_PITCH_TRUSS.png",      Implemented: false),
            new TrussFamilyDefinition("BOWSTRING",       "Bowstring",          "BOWSTRING_TRUSS.png",       Implemented: false),
            new TrussFamilyDefinition("BOW_BARREL",      "Bow Barrel",         "BOW_BARREL_TRUSS.png",      Implemented: false),
            new TrussFamilyDefinition("POLYNESIAN",      "Polynesian",         "POLYNESIAN_TRUSS.png",      Implemented: false),
            new TrussFamilyDefinition("CAMBERED",        "Cambered",           "CAMBERED_TRUSS.png",        Implemented: false),
            new TrussFamilyDefinition("CATHEDRAL",       "Cathedral",          "CATHEDRAL_TRUSS.png",       Implemented: false),
            new TrussFamilyDefinition("TRAY",            "Tray",               "TRAY_TRUSS.png",            Implemented: false),
            new TrussFamilyDefinition("MONO_SCISSOR",    "Mono Scissor",       "MONO_SCISSOR_TRUSS.png",    Implemented: false),
            new TrussFamilyDefinition("MONO_CATHEDRAL",  "Mono Cathedral",     "MONO_CATHEDRAL_TRUSS.png",  Implemented: false),
            new TrussFamilyDefinition("CLERESTORY",      "Clerestory",         "CLERESTORY_TRUSS.png",      Implemented: false),
            new TrussFamilyDefinition("BARREL_VAULT",    "Barrel Vault",       "BARREL_VAULT_TRUSS.png",    Implemented: false),
            new TrussFamilyDefinition("GAMBREL_ATTIC",   "Gambrel Attic",      "GAMBREL_ATTIC_TRUSS.png",   Implemented: false),
            new TrussFamilyDefinition("COFFER",          "Coffer",             "COFFER_TRUSS.png",          Implemented: false),
            new TrussFamilyDefinition("FLAT",            "Flat",               "FLAT_TRUSS.png",            Implemented: false),
            new TrussFamilyDefinition("SYM_CATHEDRAL",   "Symmetric Cathedral","SYM_CATHEDRAL_TRUSS.png",   Implemented: false),
            new TrussFamilyDefinition("STUDIO_VAULT",    "Studio Vault",       "STUDIO_VAULT_TRUSS.png",    Implemented: false),
            new TrussFamilyDefinition("DOUBLE_INVERTED", "Double Inverted",    "DOUBLE_INVERTED_TRUSS.png", Implemented: false),
            new TrussFamilyDefinition("PARALLEL_CHORD",  "Parallel Chord",     "PARALLEL_CHORD_TRUSS.png",  Implemented: false),
            new TrussFamilyDefinition("TIMBER",          "Timber",             "TIMBER_TRUSS.png",          Implemented: false),
        ];
    }
}
