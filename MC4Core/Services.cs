using System;
using System.Collections.Generic;
using System.Linq;

namespace MC4Core
{
    /// <summary>
    /// The targets the host supports, and the one the connected device was matched to.
    /// </summary>
    public class TargetPlatformService
    {
        public static TargetPlatformService Default { get; } = new TargetPlatformService();
        public static TargetDevice CurrentTargetDevice { get; set; }

        public List<TargetDevice> SupportedTargets { get; } = new List<TargetDevice>();
    }

    /// <summary>
    /// Objects the host shares by type. Registering an object replaces one of the same type.
    /// </summary>
    public class GlobalsRegistry
    {
        public static GlobalsRegistry Default { get; } = new GlobalsRegistry();

        private readonly List<object> _objects = new List<object>();

        public void Register(object AObject)
        {
            _objects.RemoveAll(o => o.GetType() == AObject.GetType());
            _objects.Add(AObject);
        }

        public T FindObjectByType<T>()
        {
            return _objects.OfType<T>().FirstOrDefault();
        }
    }

    public class UserSettings
    {
        public bool UsePacketStreaming { get; set; } = true;
        public int MRUListSize { get; set; } = 10;
    }

    public class UserOptionsHostService
    {
        public static UserOptionsHostService Default { get; } = new UserOptionsHostService();

        public UserSettings UserSettings { get; set; } = new UserSettings();
    }

    /// <summary>
    /// Shows errors to the user: here on standard error.
    /// </summary>
    public static class ErrorDialogService
    {
        public static void Show(string AMessage)
        {
            Console.Error.WriteLine("[Error] " + AMessage);
        }

        public static void Show(string AMessage, string ACaption)
        {
            Console.Error.WriteLine("[" + ACaption + "] " + AMessage);
        }

        public static void Show(Exception AException)
        {
            Show(AException.Message, AException.GetType().Name);
        }
    }

    /// <summary>
    /// Tells the user that an operation is under way: here on standard output.
    /// </summary>
    public static class WaitIndicatorService
    {
        public static void ShowIndicator(string AText)
        {
            Console.WriteLine("[Wait] " + AText);
        }

        public static void HideIndicator()
        {
        }
    }
}
