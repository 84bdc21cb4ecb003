using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Resources;
using System;

// Setting ComVisible to false makes the types in this assembly not visible
// to COM components.  If you need to access a type in this assembly from
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("61987257-15c6-4884-a9a0-40008c10e0ad")]

[assembly: AssemblyDelaySign(false)]

// Custom attributes
[assembly: NeutralResourcesLanguageAttribute("en")]
[assembly: Obfuscation(Feature = @"rename", Exclude = true, StripAfterObfuscation = false)]
[assembly: Obfuscation(Feature = @"warnings", Exclude = true)]
[assembly: Obfuscation(Feature = @"remove", Exclude = true)]
