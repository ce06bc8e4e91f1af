using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("M-Files Compliance Kit QMS Core Vault Application")]
[assembly: AssemblyDescription("M-Files Compliance Kit’s QMS Core allows for the configuration of different QMS Apps.")]

[assembly: AssemblyCompany("Contoso Corporation")]
[assembly: AssemblyProduct("M-Files.QMS_Core.Vault")]
[assembly: AssemblyCopyright("Copyright © 2022-2024 by the M-Files Compliance Kit team.\r\nCompliance Kit is published by Contoso Corporation")]
[assembly: AssemblyTrademark("M-Files Compliance Kit and the Compliance Kit logo are trademarks or registered trademarks of Contoso Corporation in the European Union and/or other countries.\r\nM-Files is a registered trademark of M-Files Corporation")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("346fab1c-450b-422b-aba8-ebe692b67bcc")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("26.6.1270.2")]
