/*
 * Defines the message-type enums that tag event messages, plus two enum extensions: one reads a
 * value's Description attribute and falls back to its name, and one steps to the next value,
 * wrapping around at the end.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    public enum BaseDeviceProxyCommEventMessageType
    {
        CommStatus, CommProgress
    }

    public enum CommProtocolEventMessageType
    {
        DeviceCommandStarted, RetryStarted
    }

    public enum DeviceServiceEventMessageType
    {
        DeviceConnected, DeviceDisconnected, ProtocolCommandFailed,
        DASDeviceDataStoreDownloaded, DASSoftwareRealtimeDownloaded, DASTimeSyncDownloaded
    }

}

namespace MC4Device_Host.ExtensionMethods_Enum
{
    public static class EnumExtensionMethods
    {

        public static string GetEnumDescription(this Enum value,[CallerMemberName] string callername = "")
        {
            // Looks up the field whose name equals ToString(). A combined flags value, or a number
            // with no named member, has no such field, so the else branch runs.
            System.Reflection.FieldInfo fi = value.GetType().GetField(value.ToString());
            if (fi != null)
            {
                System.ComponentModel.DescriptionAttribute[] attributes = (System.ComponentModel.DescriptionAttribute[])fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                if ((attributes != null && attributes.Length > 0))
                    return attributes[0].Description;
                else
                    return value.ToString();
            }
            else
            {
                // CallerMemberName fills callername with the calling member, so the log names
                // where the bad value came from. The caller gets a fixed text instead of an
                // exception.
                CodeSite.SendError($"GetEnumDescription: enum value {value} does not exist in {value.GetType().Name}, caller={callername}");
                return "no field info!";
            }

        }


        //roll over to the first value after the last one
        public static T Next<T>(this T src) where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException(String.Format("Argument {0} is not an Enum", typeof(T).FullName));

            T[] Arr = (T[])Enum.GetValues(src.GetType());
            // Enum.GetValues orders values by numeric value, not by declaration order. If src is
            // not found, IndexOf gives -1, so j is 0 and the first value is returned.
            int j = Array.IndexOf<T>(Arr, src) + 1;
            // Example: DASTimeSyncDownloaded is the last of six values, so j equals Length (6) and
            // the result wraps to DeviceConnected.
            return (Arr.Length == j) ? Arr[0] : Arr[j];
        }


    }
}
