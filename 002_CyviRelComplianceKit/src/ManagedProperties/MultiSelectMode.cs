using CyviRel.VAF.Configuration;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.ManagedProperties
{
    /// <summary>
    /// The mode decides how results found through several variables are combined: AnyFound takes
    /// their union, AllFound keeps only objects found through every variable.
    /// </summary>
    public enum MultiSelectMode
    {
        /// <summary>
        /// Return any objects that are found via at least one variable.
        /// </summary>
        AnyFound,
        /// <summary>
        /// Return objects found via all variables.
        /// </summary>
        AllFound 
    }
}
