namespace BriroLor.Core.CommonTruss
{
    /// <summary>
    /// Whether a common truss session starts a new truss or edits an existing one.
    /// </summary>
    public enum CommonTrussSessionMode
    {
        /// <summary>Start a new truss.</summary>
        Draw,

        /// <summary>Edit an existing truss.</summary>
        Edit,
    }
}
