/*
 * Message classes that each carry a type tag from the enums plus untyped arguments whose meaning
 * depends on that tag. ProtocolProgressService sends ProtocolProgressEventMessage through the
 * DevExpress Messenger.
 */
using DevExpress.Mvvm;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    /// <summary>
    /// Besides the type tag it carries a text message. Receivers must cast Argument1 and Argument2
    /// to whatever that message type puts there.
    /// </summary>
    public class BaseDeviceProxyCommEventMessage
    {
        public BaseDeviceProxyCommEventMessage(BaseDeviceProxyCommEventMessageType msgtype, string amsg, object arg1=null, object arg2=null)
        {
            MsgType = msgtype;
            Msg = amsg;
            Argument1 = arg1;
            Argument2 = arg2;
        }

        public BaseDeviceProxyCommEventMessageType MsgType { get; set; }
        public string Msg { get; set; }
        public object Argument1 { get; set; }
        public object Argument2 { get; set; }
    }




    public class CommProtocolEventMessage
    {
        public CommProtocolEventMessage(CommProtocolEventMessageType msgtype, object arg1 = null, object arg2 = null)
        {
            MsgType = msgtype;
            Argument1 = arg1;
            Argument2 = arg2;
        }

        public CommProtocolEventMessageType MsgType { get; set; }
        public object Argument1 { get; set; }
        public object Argument2 { get; set; }
    }


    public class DeviceServiceEventMessage
    {
        public DeviceServiceEventMessage(DeviceServiceEventMessageType msgtype, object arg1 = null, object arg2 = null)
        {
            MsgType = msgtype;
            Argument1 = arg1;
            Argument2 = arg2;
        }

        public DeviceServiceEventMessageType MsgType { get; set; }
        public object Argument1 { get; set; }
        public object Argument2 { get; set; }
    }



    /// <summary>
    /// Uses public fields rather than properties. ProtocolProgressService puts the method name in
    /// Message and the current percentage, boxed as an int, in Param1.
    /// </summary>
    public class ProtocolProgressEventMessage
    {
        public ProtocolProgressEventMessageType MsgType;
        public string Message;
        public object Param1;
        public object Param2;


        public ProtocolProgressEventMessage(ProtocolProgressEventMessageType msgtype, string message, object param1 = null, object param2 = null)
        {
            MsgType = msgtype;
            Message = message;
            Param1 = param1;
            Param2 = param2;
        }

    }
}//ns
