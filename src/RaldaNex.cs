/*
 * Keeps one process-wide business layer object, built as the POS or Admin kind according to a
 * static app type. AppType, RemoteDALServerURL and LocalDALServerConnectionString can be set
 * freely only while no instance exists. Callers set them first and then call Init, which creates
 * the instance on its first call and runs the instance's own Init on every call. Instance,
 * InstanceAdmin and InstancePOS return that object, or throw if Init has not run or the requested
 * kind does not match. Terminate shuts the object down and clears it, which unlocks the settings
 * again.
 */
using System;

namespace RaldaNex
{
    public static class RaldaNex
    {
        public enum enumAppType { Admin=1, POS=2 };
        /// <summary>
        /// Starts at 0, which matches neither enum member, so Init throws until AppType has been
        /// assigned.
        /// </summary>
        private static enumAppType _AppType;
        public static enumAppType AppType
        {
            get { return _AppType; }
            set
            {
                // While _instance is null any value is accepted. Afterwards, assigning the current
                // value does nothing and any other value throws. The same rule guards the two
                // string settings below.
                if (_instance == null)
                {
                    _AppType = value;
                }
                else
                {
                    if (_AppType != value)
                    {
                        throw (new ApplicationException("RaldaNex: AppType cannot change after calling Initialize()"));
                    }
                }
            }
        }

        private static string _RemoteDALServerURL;
        public static string RemoteDALServerURL
        {
            get { return _RemoteDALServerURL; }
            set
            {
                if (_instance == null)
                {
                    _RemoteDALServerURL = value;
                }
                else
                {
                    if (_RemoteDALServerURL != value)
                    {
                        throw (new ApplicationException("RaldaNex: RemoteDALServerURL cannot change after calling Initialize()"));
                    }
                }
            }
        }

        private static string _LocalDALServerConnectionString;
        public static string LocalDALServerConnectionString
        {
            get { return _LocalDALServerConnectionString; }
            set
            {
                if (_instance == null)
                {
                    _LocalDALServerConnectionString = value;
                }
                else
                {
                    if (_LocalDALServerConnectionString != value)
                    {
                        throw (new ApplicationException("RaldaNex: LocalDALServerConnectionString cannot change after calling Initialize()"));
                    }
                }
            }
        }
                
        /// <summary>
        /// Shared by every accessor and by Terminate. It is null before the first successful Init
        /// and again after Terminate.
        /// </summary>
        private static BusinessLayerBase _instance = null;

        /// <summary>
        /// On repeated calls the existing object is kept and only its Init is rerun. Because
        /// AppType is locked by then, the object's kind cannot change between calls.
        /// </summary>
        public static BusinessLayerBase Init(string connectionString, bool pDoRemoteInit, string aKey)
        {
            // Create an instance of the right class (based on App Type) if one not created earlier
            if (_instance == null)
            {
                // If this throws, _instance stays null, so the settings stay editable and Init can
                // be retried.
                switch (_AppType)
                {
                    case enumAppType.POS:
                        _instance = new BusinessLayerPOS();
                        break;
                    case enumAppType.Admin:
                        _instance = new BusinessLayerAdmin();
                        break;
                    default:
                        throw (new ApplicationException("RaldaNex: Initialize - Invalid App Type"));
                }
            }

            // Now that we have an instance of the right class (POS or Admin), init that object
            aKey = Convert.ToString('$') + aKey;

            // The key arrives here with '$' prepended, so "abc" becomes "$abc". This happens on
            // every call, including repeats on an existing instance.
            _instance.Init(connectionString, pDoRemoteInit, aKey);

            return _instance;
        }

        /// <summary>
        /// Same as the three-argument overload with pDoRemoteInit set to true.
        /// </summary>
        public static BusinessLayerBase Init(string connectionString, string aKey)
        {
            return Init(connectionString, true, aKey);           
        }

        public static BusinessLayerBase Instance
        {
            get
            {
                if (_instance == null || _AppType == 0)
                {
                    throw new System.ApplicationException("RaldaNex: Call Initialize(...) before calling Instance");
                }
                return _instance;
            }
        }

        public static BusinessLayerAdmin InstanceAdmin
        {
            get
            {
                if (_instance == null || _AppType == 0)
                {
                    throw new System.ApplicationException("RaldaNex: Call Initialize(...) before calling Instance");
                }
                // Checking the type first turns a kind mismatch into an ApplicationException with
                // a clear message instead of an InvalidCastException from the cast below.
                if (_AppType != enumAppType.Admin)
                {
                    throw new System.ApplicationException("RaldaNex: InstanceAdmin() called on not Admin Business Layer");
                }
                return (BusinessLayerAdmin)_instance;
            }
        }

        public static BusinessLayerPOS InstancePOS
        {
            get
            {
                if (_instance == null || _AppType == 0)
                {
                    throw new System.ApplicationException("RaldaNex: Call Initialize(...) before calling Instance");
                }
                if (_AppType != enumAppType.POS)
                {
                    throw new System.ApplicationException("RaldaNex: InstancePOS() called on not POS Business Layer");
                }
                return (BusinessLayerPOS)_instance;
            }
        }

        public static void Terminate()
        {
            if (_instance != null)
            {
                // Both valid kinds do the same thing. If the object's Terminate throws, _instance
                // is left set and the settings stay locked.
                switch (_AppType)
                {
                    case enumAppType.Admin:
                        _instance.Terminate();
                        _instance = null;
                        break;

                    case enumAppType.POS:
                        _instance.Terminate();
                        _instance = null;
                        break;

                    default:
                        throw (new ApplicationException("RaldaNex: Initialize - Invalid App Type"));
                }
            }
        }


    }    
}
