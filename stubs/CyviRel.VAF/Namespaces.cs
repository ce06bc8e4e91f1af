// Stand-in for the application framework (CyviRel.VAF): namespaces that the application's files import although none
// of the framework types the application uses lives in them. Each holds one internal marker so that the imports
// resolve; the markers have no other use.
namespace CyviRel.VAF.Roles { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Extensions { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Extensions.CyviRelAPI { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.AppTasks.Activities { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Common.TaskQueues { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.ActionsAutomator { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Masters { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.JsonAuthoring { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Dialog { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.DomainAdministration { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.AdminConfigurations.ConfigurationTool { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.AdminConfigurations { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.ConfigurationStorage { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.ExtensionMethods { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.Model { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.Updates { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Domain.Views { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Logging.NLog.ConfigurationTemplate { internal static class NamespaceMarker { } }
namespace CyviRel.VAF.Configuration.Logging.NLog.ConfigurationTemplate.TestMessageSenders { internal static class NamespaceMarker { } }
