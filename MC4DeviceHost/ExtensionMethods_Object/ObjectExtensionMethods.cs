/*
 * Builds a log label from the current stack trace, naming the calling method, that method's own
 * caller, and the compiler-supplied caller member name.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Raize.CodeSiteLogging;

namespace MC4Device_Host.ExtensionMethods_Object
{
    public static class ObjectExtensionMethods
    {
        /// <summary>
        /// NoInlining keeps this method as frame 0, so frame 1 is the method that called it and
        /// frame 2 is that method's caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentExecutingMethodName(this object obj,bool isPOCOViewModel=false,[CallerMemberName] string callername = "")
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1); //method that called this
            StackFrame sf1 = st.GetFrame(2); // who called that method
            string result = "";
            if (isPOCOViewModel)
            {
                // When the flag is set, the label uses the base type's name instead of the runtime
                // type. It falls back to the runtime type when there is no base type.
                Type basetype = obj.GetType().BaseType;
                if (basetype != null)
                    result = basetype.Name + "." + sf.GetMethod().Name;
                else
                    result = obj.GetType().Name + "." + sf.GetMethod().Name;

                if (sf1 != null)
                    result = result + ", caller: " + sf1.GetMethod().Name;
            }
            else
            {
                result = obj.GetType().Name + "." + sf.GetMethod().Name;
                // At the top of the stack frame 2 is null and the caller part is left out. A
                // typical result is "Widget.Load, caller: Init; callermembername: Load".
                if (sf1 != null) result = result + ", caller: " + sf1.GetMethod().Name;
            }

            result = result + $"; callermembername: {callername}";
            return result;
        }
    }
}
