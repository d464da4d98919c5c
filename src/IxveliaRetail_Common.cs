using System;
using System.Reflection;
using Microsoft.Win32;

namespace IxveliaRetail_Common
{
    /// <summary>
    /// Settings of the running application, set by the host application (and the serial numbers by
    /// ClientSerialEngine's thread).
    /// </summary>
    public static class IxveliaRetailSettings
    {
        public static String[] LocalSerialNumbers { get; set; }
        public static Guid StoreId { get; set; }
        public static Guid TerminalId { get; set; }
        public static Guid ShiftId { get; set; }
        public static Guid UserId { get; set; }
        public static bool IsIxveliaAirtime { get; set; }
        public static bool IsIxveliaRetail { get; set; }
    }

    public static class IxveliaRetailConstants
    {
        public enum DocType_Enum { }
    }

    /// <summary>
    /// An exception that carries the method that raised it, for the error log.
    /// </summary>
    public class IxveliaException : Exception
    {
        public MethodBase CurrentMethod { get; private set; }

        public IxveliaException(String message, MethodBase currentMethod)
            : base(message)
        {
            CurrentMethod = currentMethod;
        }
    }

    /// <summary>
    /// An error the application cannot go on after, such as the failure of the serial numbers.
    /// </summary>
    public class FatalException : Exception
    {
        public FatalException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }

    public static class IxveliaRegistry
    {
        // The application's key in the current user's registry
        const String KeyName = @"Software\Ixvelia\IxveliaRetail";

        public static String GetString(String name, String defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                if (key == null) return defaultValue;
                return key.GetValue(name, defaultValue) as String ?? defaultValue;
            }
        }
    }
}
