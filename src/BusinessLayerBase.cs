/*
 * Shared business layer that wires the local and remote data-access layers together and offers
 * login, terminal activation and reporting on top of them. Init must run first: it sets the local
 * connection string, marks the layer initialized and, when asked, builds a prefixed key and
 * initializes the remote DAL, keeping its data module in a static property. Login and
 * TerminalActivate check the remote DAL's IsInit and throw without it, while the report methods
 * forward straight to the remote DAL. Terminate shuts down the remote side first and then clears
 * the initialized flag.
 */
using System;
using System.Windows.Forms;
using System.Management;
using IxveliaRetail_Common;
using IxveliaRetail_DAL_Local;
using IxveliaRetail_DAL_Remote;

namespace RaldaNex
{
    public class BusinessLayerBase
    {
        protected bool _Initialized = false;

        static private bool _IsAdmin { get { return (RaldaNex.AppType == RaldaNex.enumAppType.Admin); } }
        static private bool _IsPOS { get { return (RaldaNex.AppType == RaldaNex.enumAppType.POS); } }

        static private string RemoteDALServerURL { get { return RaldaNex.RemoteDALServerURL; } }
        /// <summary>
        /// Static, so one module is shared by every instance; it is assigned only by remote
        /// initialization, and Terminate does not clear it.
        /// </summary>
        static public DataServiceModule DataModule { get; private set; }

        /// <summary>
        /// Prefers the stored data module's own login state once one exists, otherwise asks the
        /// remote DAL directly.
        /// </summary>
        static public bool IsLoggedIn
        {
            get
            {
                if (DataModule != null)
                    return DataModule.IsLoggedIn;
                else
                    return IxveliaRetailDAL_Remote.IsLoggedIn;
            }
        }

        protected BusinessLayerBase()
        {
        }

        #region loading objects
        private void Init_Business()
        {
            _Initialized = true;

        }

        /// <summary>
        /// Throws before touching the remote DAL when the configured URL equals string.Empty;
        /// otherwise it passes the key with an 'n' prefix and keeps the resulting data module.
        /// </summary>
        void InitIxveliaRetailDAL_Remote(string TheKey)
        {
            if (RaldaNex.RemoteDALServerURL == string.Empty)
            {
                throw new ApplicationException("BusinessLayerBase: Initialize - Empty RemoteDALServerURL");
            }
            IxveliaRetailDAL_Remote.Init(RemoteDALServerURL, Convert.ToString('n')+TheKey);
            DataModule = IxveliaRetailDAL_Remote.DataModule;
        }
        #endregion

        /// <summary>
        /// Key trace: BusinessLayerAdmin called with "K" passes ";oK" here, this becomes "y" +
        /// IsFresh + IsUnique + ";oK", and remote init then sends "n" followed by all of that.
        /// </summary>
        public virtual void Init(string connectionString, bool pDoRemoteInit,String aKey)
        {
            aKey = Convert.ToString('y') + IxveliaRetailDAL_Local.IsFresh + IxveliaRetailDAL_Remote.IsUnique + aKey;
            // The local connection string is set before anything else, even when pDoRemoteInit is
            // false.
            IxveliaRetailDAL_Local.ConnectionString = connectionString;
            Init_Business();
            // The business layer is marked initialized even when the remote side is skipped. Login
            // and TerminalActivate then throw, because IxveliaRetailDAL_Remote.IsInit stays
            // false.
            if (pDoRemoteInit)
                InitIxveliaRetailDAL_Remote(aKey);        // For remote IxveliaRetail_DAL_Remote

        }

        void Terminate_IxveliaRetailDAL_Remote()
        {
            IxveliaRetailDAL_Remote.Terminate();        // For remote IxveliaRetail_DAL_Remote
        }
        void Terminate_Business()
        {
            _Initialized = false;
        }
        /// <summary>
        /// The remote DAL is terminated first; if that call throws, _Initialized stays true.
        /// </summary>
        public virtual void Terminate()
        {
            Terminate_IxveliaRetailDAL_Remote();
            Terminate_Business();
        }
        /// <summary>
        /// Returns the fixed two-character prefix that BusinessLayerAdmin adds in front of its key.
        /// </summary>
        public String IsCyclon()
        {
            return Convert.ToString(';')+Convert.ToString('o');
        }

        #region Login
        /// <summary>
        /// Login to DAL_Remote (or DAL_Server) and get DataModule
        /// </summary>
        /// <param name="pUser">username</param>
        /// <param name="pPassword">password</param>
        /// <param name="remoteLoginException">exception raised by the remote login, or null</param>
        /// <returns>true : if logged in</returns>
        /// <exception cref="System.ApplicationException">Login called before Init</exception>
        public virtual bool Login(string pUser, string pPassword, out Exception remoteLoginException)
        {
            remoteLoginException = null;
            // Without remote init this throws instead of returning false, so callers must handle
            // ApplicationException separately from a plain failed login.
            if (IxveliaRetailDAL_Remote.IsInit)
            {
                try
                {
                    IxveliaRetailDAL_Remote.Login_Five(pUser, pPassword, IxveliaRetailSettings.LocalSerialNumbers);

                }
                catch (Exception ex)
                {
                    // A failed remote login is reported through the out parameter rather than
                    // rethrown, and the method still returns the current login state.
                    remoteLoginException = ex;
                }
            }
            else
                throw new ApplicationException("BusinessLayerBase: Login() must be called after Init");
            // Read through IsLoggedIn, so the result comes from the data module whenever one is
            // stored.
            return IsLoggedIn;
        }
        #endregion

        #region Logout
        public virtual void Logout()
        {
            // Nothing happens when not logged in or when no data module has been stored.
            if (IsLoggedIn)
                if (DataModule != null)
                    DataModule.Logout();
        }
        #endregion

        #region System functions

        /// <summary>
        /// The base versions of these date and doc-type methods always throw; a derived layer has
        /// to override them to return real values.
        /// </summary>
        public virtual DateTime System_GetDate()
        {
            throw new ApplicationException("System_GetDate: Must be overriden in Business Layer Admin or Business Layer POS");
        }
        public virtual DateTime System_CheckAndGetDate()
        {
            throw new ApplicationException("System_CheckAndGetDate: Must be overriden in Business Layer Admin or Business Layer POS");
        }
        #endregion

        #region DocTypes
        public virtual Guid DocType_GetId_ByEnum(IxveliaRetailConstants.DocType_Enum enumDocType)
        {
            throw new ApplicationException("DocType_GetId_ByEnum: Must be overriden in Business Layer Admin or Business Layer POS");
        }
        #endregion

        #region Terminal Activation
        /// <summary>
        /// Every failure, including the missing-init check below, comes out as an
        /// ApplicationException with a fixed message that wraps the original exception.
        /// </summary>
        public bool TerminalActivate(string pUser, string pPassword, string pActivationCode)
        {
            bool success = false;

            try
            {
                if (IxveliaRetailDAL_Remote.IsInit)
                {
                    success = IxveliaRetailDAL_Remote.TerminalActivation_Five(pUser, pPassword, pActivationCode, IxveliaRetailSettings.LocalSerialNumbers);
                    if (success)
                    {
                        // After a successful activation the session is logged out and logged in
                        // again with the same credentials, so the method returns that second
                        // login's result rather than the activation result.
                        IxveliaRetailDAL_Remote.Logout();
                        success = IxveliaRetailDAL_Remote.Login_Five(pUser, pPassword,IxveliaRetailSettings.LocalSerialNumbers);
                    }
                }
                else
                    throw new ApplicationException("BusinessLayerBase: Login() must be called after Init"); 
            }
            catch (Exception e)
            { throw new ApplicationException("Δεν είναι δυνατή η επικοινωνία με τους διακομιστές της Εταιρίας.", e); } 
 
            return success;
        }
        #endregion

        #region Reporting Functions
        /// <summary>
        /// The report methods pass their arguments straight to the remote DAL and return its string
        /// unchanged; none of them checks IsInit first.
        /// </summary>
        public string TopupDailyReport(DateTime aDate)
        {
            return IxveliaRetailDAL_Remote.TopupDailyReport(aDate);
        }
        public string TopupSupervisorDailyReport(DateTime aDate)
        {
            return IxveliaRetailDAL_Remote.TopupSupervisorDailyReport(aDate);
        }
        public string TopupDailyDetailReport(DateTime aDate)
        {
            return IxveliaRetailDAL_Remote.TopupDailyDetailReport(aDate);
        }

        public string TopupWeeklyReport(DateTime aDate, bool CurrentWeek)
        {
            return IxveliaRetailDAL_Remote.TopupWeeklyReport(aDate, CurrentWeek);
        }
        public string TopupWeeklySupervisorReport(DateTime aDate, bool CurrentWeek)
        {
            return IxveliaRetailDAL_Remote.TopupWeeklySupervisorReport(aDate, CurrentWeek);
        }
        public string TopupSettlementReport(DateTime aDate, bool CurrentWeek)
        {
            return IxveliaRetailDAL_Remote.TopupSettlementReport(aDate, CurrentWeek);
        }
        public string TopupDailyReportBilling(DateTime aDate)
        {
            return IxveliaRetailDAL_Remote.TopupDailyReportBilling(aDate);
        }
        public string TopupDailyDetailReportBilling(DateTime aDate)
        {
            return IxveliaRetailDAL_Remote.TopupDailyDetailReportBilling(aDate);
        }

        public string BillingSettlementReport(DateTime aDate, bool CurrentWeek)
        {
            return IxveliaRetailDAL_Remote.BillingSettlementReport(aDate, CurrentWeek);
        }

        #endregion
    }
}
