using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using IxveliaRetail_Common;
using IxveliaRetail_DAL_Local;
using IxveliaRetail_DAL_Remote;
using System.Reflection;

namespace RaldaNex
{
    public class BusinessLayerPOS_Logging
    {

        /// <summary>
        /// Writes one error row to the local database and returns the id that Error_Insert gives
        /// back. It returns Guid.Empty for a null exception or for a skipped SQL error.
        /// </summary>
        public static Guid LogErrorToDB(Exception ex, MethodBase currentMethod, Guid storeId, Guid terminalId, Guid shiftId, Guid userId)
        {
            if (ex == null) return Guid.Empty;


            // Exceptions to ignore because should never be logged. Seek the keyword "LogErrorToDB" to find out the exceptions
            SqlException sqlex = ex as SqlException;
            // SQL Server not available
            if (sqlex != null && sqlex.Number == 53) return Guid.Empty;
            // Login failed for user
            if (sqlex != null && sqlex.Number == 18456) return Guid.Empty;
            //Cannot open user default database. Login failed.
            if (sqlex != null && sqlex.Number == 4060) return Guid.Empty;

            // With no method given, the method stored on a IxveliaException is used. Otherwise
            // this falls back to LogErrorToDB itself, so the logged module is this logger.
            if (currentMethod == null) 
            {
                if( (ex is IxveliaException) && ((IxveliaException)ex).CurrentMethod != null)
                    currentMethod = ((IxveliaException)ex).CurrentMethod;
                else
                    currentMethod = MethodBase.GetCurrentMethod();

            }

            // GetEntryAssembly can be null, for example when called from unmanaged code, so the
            // executing assembly is used instead.
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();


            String appName = asm != null ? asm.GetName().Name : "Unknown";
            String moduleAssembly = currentMethod.DeclaringType.Assembly.GetName().Name;
            String moduleClass = currentMethod.DeclaringType.Name;
            String moduleMethod = currentMethod.Name;

            String exceptionType = ex.GetType().Name;
            String exceptionMessage = ex.Message;

            // Only three levels of inner exceptions are kept. Each level is null when the chain is
            // shorter.
            String exceptionInnerType = ex.InnerException != null ? ex.InnerException.GetType().Name : null;
            String exceptionInnerMessage = ex.InnerException != null ? ex.InnerException.Message : null;
            String exceptionInnerInnerType = ex.InnerException != null && ex.InnerException.InnerException != null ? ex.InnerException.InnerException.GetType().Name : null;
            String exceptionInnerInnerMessage = ex.InnerException != null && ex.InnerException.InnerException != null ? ex.InnerException.InnerException.Message : null;
            String exceptionInnerInnerInnerType = ex.InnerException != null && ex.InnerException.InnerException != null && ex.InnerException.InnerException.InnerException != null ? ex.InnerException.InnerException.InnerException.GetType().Name : null;
            String exceptionInnerInnerInnerMessage = ex.InnerException != null && ex.InnerException.InnerException != null && ex.InnerException.InnerException.InnerException != null ? ex.InnerException.InnerException.InnerException.Message : null;

            // StackTrace is null for an exception that was never thrown.
            String stackTrace = ex.StackTrace;


            return IxveliaRetailDAL_Local.Error_Insert(appName, moduleAssembly, moduleClass, moduleMethod,
                        exceptionType, exceptionMessage, exceptionInnerType, exceptionInnerMessage,
                        exceptionInnerInnerType, exceptionInnerInnerMessage,
                        exceptionInnerInnerInnerType, exceptionInnerInnerInnerMessage,
                        stackTrace, storeId, terminalId, shiftId, userId);
        }

        public static Guid LogErrorToDB(Exception ex, MethodBase currentMethod)
        {
            return LogErrorToDB(ex, currentMethod,
                                IxveliaRetailSettings.StoreId,
                                IxveliaRetailSettings.TerminalId,
                                IxveliaRetailSettings.ShiftId,
                                IxveliaRetailSettings.UserId
                                );
        }

        public static Guid LogErrorToDB(Exception ex)
        {
            // Passing null here makes the main overload take the method from a IxveliaException.
            // Reflecting inside this method would only name this wrapper.
            return LogErrorToDB(ex, null);  // reflection done here gets the wrong method
        }




        /// <summary>
        /// Like LogErrorToDB but silent if error
        /// </summary>
        public static Guid SafeLogErrorToDB(Exception ex, MethodBase currentMethod,
                                Guid storeId, Guid terminalId, Guid shiftId, Guid userId)
        {
            try
            {
                return LogErrorToDB(ex, currentMethod, storeId, terminalId, shiftId, userId);
            }
            catch
            {
                // do not rethrow;
            }

            return Guid.Empty;
        }

        public static Guid SafeLogErrorToDB(Exception ex, MethodBase currentMethod)
        {
            try
            {
                return LogErrorToDB(ex, currentMethod);
            }
            catch
            {
                // do not rethrow;
            }

            return Guid.Empty;
        }

        public static Guid SafeLogErrorToDB(Exception ex)
        {
            try
            {
                return LogErrorToDB(ex);
            }
            catch
            {
                // do not rethrow;
            }

            return Guid.Empty;
        }
    }
}
