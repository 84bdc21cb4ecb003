using System;
using System.Linq;
using System.Reflection;
using System.Globalization;
using MC4Core;

namespace MC4File.ExtensionMethods_Assembly
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Converts an assembly to a target device object.
        /// Uses the assembly name to determine ProductCode, ProductRev, and RegisterTableNum.
        /// </summary>
        /// <param name="asm"> Assembly to extract its target information from. </param>
        /// <returns> Returns a TargetDevice object defined from the assembly name. </returns>
        public static TargetDevice NameToTargetDevice(this Assembly asm)
        {
            // Expects a name like A_PPPPRRRR_N. The part after the first underscore holds product
            // code then revision as four hex digits each, and N is the decimal table number.
            // "A_00A10002_3" gives code 0xA1, revision 2, table 3. Shorter names throw.
            var tempstring = asm.GetName().ToString().Split(',')[0].Split('_');
            UInt16 tempprodcode = UInt16.Parse(tempstring[1].Substring(0, 4), NumberStyles.HexNumber);
            UInt16 tempprodrev = UInt16.Parse(tempstring[1].Substring(4, 4), NumberStyles.HexNumber);
            UInt16 tempregtable = UInt16.Parse(tempstring[2]);

            return new TargetDevice(tempprodcode, tempprodrev, tempregtable);
        }
        /// <summary>
        /// Attempts to get an instance of an implementation of the specified interface in the assembly via reflection.
        /// </summary>
        /// <typeparam name="T">The type, usually an interface type.</typeparam>
        /// <param name="assembly">The assembly to look in for the type or interface implementation.</param>
        /// <returns>An instance of the specified implementation of the type.</returns>
        public static T GetInstanceOf<T>(this Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes())
            {
                // Instantiates the first type in GetTypes order that implements T, which requires
                // a parameterless constructor. Returns default(T) when no type implements T.
                if (t.GetInterfaces().Contains(typeof(T)))
                {
                    return (T) Activator.CreateInstance(t);
                }
            }
            return default(T);
        }
        /// <summary>
        /// Returns the assembly MinorRevision as a float version number.
        /// Divides the AssemblyVersion MinorRevision int value by 1000 and returns as a decimal.
        /// Example: int value of 4321 converts to float value 4.321.
        /// </summary>
        public static float MinorRevisionAsFloat(this Assembly assembly)
        {
            // MinorRevision is the low 16 bits of Revision as a short, so values above 32767 come
            // out negative.
            short rawversion = assembly.GetName().Version.MinorRevision;
            float newversion = rawversion / 1000F;
            return newversion;
        }
    }
}
