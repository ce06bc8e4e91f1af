using System.Runtime.Serialization;
using CyviRel.VAF.AppTasks;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Request to refresh the specified module, i.e. re-read its configuration and update any state
	/// that depends on named values.
	/// </summary>
	[DataContract]
	public class ConfigurationSavedBroadcastDirective : BroadcastDirective
	{
	    /// <summary>
	    /// Names the module whose configuration was saved, so that receivers can refresh only that
	    /// module.
	    /// </summary>
	    [DataMember]
	    public string Module { get; set; }
	}
}
