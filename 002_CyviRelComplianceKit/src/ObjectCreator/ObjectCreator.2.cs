using System;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Core;
using CyviRelAPI;
using System.Security.Principal;

using CyviRel.ComplianceKit.ObjectCreator.Enum;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    /// <summary>
    /// The public API for the <see cref="ObjectCreator"/> module.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class contains constants for the various named event handlers in the <see cref="ObjectCreator"/>.
    /// </para>
    /// </remarks>
    public static class ObjectCreator
    {
        /// <summary>
        /// Event handler names for the <see cref="ObjectCreator"/>.
        /// </summary>
        [MFSkip()]
        public static class EventHandlers
        {
            /// <summary>
            /// The event handler for the button being clicked.
            /// </summary>
            /// <remarks>
            /// <para>
            /// This event handler is triggered when the end user presses the button defined by this module configuration.
            /// </para>
            /// </remarks>
            public const string Action = nameof(ObjectCreator) + ".Action";

            /// <summary>
            /// The event handler for the object being created.
            /// </summary>
            /// <remarks>
            /// <para>
            /// This event handler is triggered when the button behind the end user presses the button defined by this module configuration
            /// or via a versionable connector 
            /// </para>
            /// </remarks>
            public const string Create = nameof(ObjectCreator) + ".Create";

            /// <summary>
            /// The event handler for the JSON configuration editor.
            /// </summary>
            /// <remarks>
            /// <para>
            /// This event handler is called to create the GUI that will be shown to the user
            /// in the admin tool.
            /// </para>
            /// </remarks>
            public const string UIConfiguration = nameof(ObjectCreator) + ".UIConfiguration";

            /// <summary>
            /// The event handler for <see cref="ObjectCreatorAction.IsEnabled"/>.
            /// </summary>
            /// <remarks>
            /// <para>
            /// This event handler is called to determine if the button configured in this module configuration should be enabled.
            /// It is also called to check if a versionable connector is enabled.
            /// </para>
            /// <para>In the workflow action, the event is fired once per object.</para>
            /// </remarks>
            public const string IsEnabled = "ObjectCopy.IsEnabled";

            /// <summary>
            /// The event handler for the <see cref="ObjectCreatorAction.Main"/> event.
            /// </summary>
            /// <remarks>
            /// <para>Similar to <see cref="Action"/> but also contains the selected menu item id.</para>
            /// <para>In the workflow action, the <see cref="ObjectCreatorAction.SelectedItem"/> is always set to 0.</para>
            /// </remarks>
            public const string Copy = "ObjectCopy.Copy";

            /// <summary>
            /// The event handler that determines which classes the user can copy.
            /// </summary>
            public const string UserCanCopyClasses = "ObjectCopy.UserCanCopyClasses";
        }
    }
}
