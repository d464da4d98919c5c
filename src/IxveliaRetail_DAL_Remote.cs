/*
 * Talks to a remote HTTP server. DataServiceModule turns each call into a form POST carrying the
 * key, the session once there is one, and the call's name/value pairs, and IxveliaRetailDAL_Remote
 * holds one static module behind login, activation, logout and report calls. Init must run before
 * the other calls, since they use DataModule directly. Login_Five stores the server's answer as
 * the session, and every later post sends it. A 403 answer is a refusal whose body is the reason:
 * TryPost returns false with it, Post throws it as an ApplicationException, and any other HTTP or
 * network failure propagates as a WebException.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace IxveliaRetail_DAL_Remote
{
    /// <summary>
    /// One connection to the company's server: its URL, the key sent with each call, and the session
    /// once logged in. A call is an HTTP POST to URL/call name with form fields; the server answers
    /// 200 with the result as text, or 403 with the reason it refuses.
    /// </summary>
    public class DataServiceModule
    {
        readonly String _Url;
        readonly String _Key;
        /// <summary>
        /// Null until Login_Five stores the server's answer; Logout sets it back to null, and
        /// IsLoggedIn tests exactly that.
        /// </summary>
        internal String Session { get; set; }

        internal DataServiceModule(String url, String key)
        {
            _Url = url;
            _Key = key;
        }

        public bool IsLoggedIn
        {
            get { return Session != null; }
        }

        public void Logout()
        {
            // The server is told first, so if that post throws, Session stays set and the module
            // still counts as logged in.
            Post("Logout");
            Session = null;
        }

        /// <summary>
        /// Returns false when the server refuses the call; text is then its reason. A failure to
        /// reach the server throws.
        /// </summary>
        internal bool TryPost(String callName, out String text, params String[] fields)
        {
            // Fields come in name/value pairs, e.g. ("user", u, "password", p) adds two form
            // entries after key and session.
            var form = new NameValueCollection();
            form.Add("key", _Key);
            // Before login no session field is sent at all, not even an empty one.
            if (Session != null) form.Add("session", Session);
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(fields[i], fields[i + 1]);
            }

            try
            {
                using (var client = new WebClient())
                {
                    // UploadValues posts the form url-encoded to the base URL plus "/" plus the
                    // call name and throws WebException on a non-success status.
                    text = Encoding.UTF8.GetString(client.UploadValues(_Url + "/" + callName, form));
                }
                return true;
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // Only a 403 that came with a response counts as a refusal; refused connections,
                // timeouts and other statuses are rethrown with their stack intact.
                if (response == null || response.StatusCode != HttpStatusCode.Forbidden) throw;
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                // Here text holds the server's reason, not a result.
                return false;
            }
        }

        /// <summary>
        /// Like TryPost, but a refusal throws with the server's reason.
        /// </summary>
        internal String Post(String callName, params String[] fields)
        {
            String text;
            if (!TryPost(callName, out text, fields)) throw new ApplicationException(text);
            return text;
        }
    }

    /// <summary>
    /// The company's servers: sign-in, terminal activation and reports, through one DataServiceModule.
    /// </summary>
    public static class IxveliaRetailDAL_Remote
    {
        public static DataServiceModule DataModule { get; private set; }

        public static bool IsInit
        {
            get { return DataModule != null; }
        }

        public static bool IsLoggedIn
        {
            get { return DataModule != null && DataModule.IsLoggedIn; }
        }

        public static String IsUnique
        {
            get { return Convert.ToString('v'); }
        }

        public static void Init(String url, String key)
        {
            // Replaces any earlier module without logging it out, so an earlier session is dropped
            // rather than ended.
            DataModule = new DataServiceModule(url, key);
        }

        public static void Terminate()
        {
            // Logging out first lets the server end the session; if that post throws, DataModule
            // is not cleared.
            if (IsLoggedIn) DataModule.Logout();
            DataModule = null;
        }

        public static bool Login_Five(String user, String password, String[] serials)
        {
            // The server's answer text becomes the session; a refusal throws from Post, so this
            // returns true or throws.
            DataModule.Session = DataModule.Post("Login", "user", user, "password", password, "serials", Join(serials));
            return true;
        }

        public static void Logout()
        {
            DataModule.Logout();
        }

        public static bool TerminalActivation_Five(String user, String password, String activationCode, String[] serials)
        {
            String reason;
            // A refusal becomes false and its reason is discarded, while a server that cannot be
            // reached still throws.
            return DataModule.TryPost("TerminalActivation", out reason, "user", user, "password", password,
                        "code", activationCode, "serials", Join(serials));
        }

        static String Join(String[] serials)
        {
            // Serials go as one field joined by ';', e.g. A, B and C become "A;B;C"; null sends an
            // empty string.
            return serials == null ? "" : String.Join(";", serials);
        }

        #region Reports
        public static String TopupDailyReport(DateTime aDate)
        {
            return Report("TopupDailyReport", aDate);
        }
        public static String TopupSupervisorDailyReport(DateTime aDate)
        {
            return Report("TopupSupervisorDailyReport", aDate);
        }
        public static String TopupDailyDetailReport(DateTime aDate)
        {
            return Report("TopupDailyDetailReport", aDate);
        }
        public static String TopupWeeklyReport(DateTime aDate, bool currentWeek)
        {
            return Report("TopupWeeklyReport", aDate, currentWeek);
        }
        public static String TopupWeeklySupervisorReport(DateTime aDate, bool currentWeek)
        {
            return Report("TopupWeeklySupervisorReport", aDate, currentWeek);
        }
        public static String TopupSettlementReport(DateTime aDate, bool currentWeek)
        {
            return Report("TopupSettlementReport", aDate, currentWeek);
        }
        public static String TopupDailyReportBilling(DateTime aDate)
        {
            return Report("TopupDailyReportBilling", aDate);
        }
        public static String TopupDailyDetailReportBilling(DateTime aDate)
        {
            return Report("TopupDailyDetailReportBilling", aDate);
        }
        public static String BillingSettlementReport(DateTime aDate, bool currentWeek)
        {
            return Report("BillingSettlementReport", aDate, currentWeek);
        }

        static String Report(String callName, DateTime aDate)
        {
            // The date is sent as yyyy-MM-dd in the invariant culture, so the text does not depend
            // on the machine's locale.
            return DataModule.Post(callName, "date", aDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        static String Report(String callName, DateTime aDate, bool currentWeek)
        {
            return DataModule.Post(callName, "date", aDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        "currentWeek", currentWeek ? "true" : "false");
        }
        #endregion
    }
}
