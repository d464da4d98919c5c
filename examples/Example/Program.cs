/*
 * Runs the library end to end from the command line. It parses six arguments, starts and joins the
 * serial-number thread, and sets the facade up with the connection string and the key from the
 * environment. It then logs in, prints a daily and a weekly report, logs one caught exception to
 * the local database and logs out. Facade.Terminate runs in a finally block once Init has
 * returned, so the library is shut down whether the session steps succeed or throw. The exit code
 * is 2 for a wrong argument count, 1 for any exception and 0 for success.
 */
using System;
using System.Globalization;
using System.Reflection;
using Facade = RaldaNex.RaldaNex;

namespace RaldaNex.Example
{
    /// <summary>
    /// The host application's part: sets the library up, logs in, prints two reports, logs one
    /// error to the local database, then logs out and terminates. The company's key is read from
    /// RALDANEX_KEY.
    /// </summary>
    static class Program
    {
        static int Main(String[] args)
        {
            // Anything but exactly six arguments exits with 2 before any library setting is
            // touched.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("Usage: Example Admin|POS serverUrl connectionString user password yyyy-MM-dd");
                return 2;
            }

            try
            {
                // Enum.Parse with this overload is case-sensitive and throws on an unknown name,
                // which the outer catch turns into exit code 1.
                Facade.AppType = (Facade.enumAppType)Enum.Parse(typeof(Facade.enumAppType), args[0]);
                Facade.RemoteDALServerURL = args[1];
                // ParseExact with the invariant culture accepts only the yyyy-MM-dd form, so a
                // date in another form fails before any server call.
                DateTime date = DateTime.ParseExact(args[5], "yyyy-MM-dd", CultureInfo.InvariantCulture);

                // The serial numbers are computed on a background thread and joined straight away,
                // so they are in place before the facade is set up.
                ClientSerialEngine.InitSerialNumbers_OnThread();
                ClientSerialEngine.JoinBackgroundThread_AndThrowExceptionIfOccured(false);

                // An unset RALDANEX_KEY becomes an empty key rather than null.
                Facade.Init(args[2], Environment.GetEnvironmentVariable("RALDANEX_KEY") ?? "");
                try
                {
                    Exception loginException;
                    // Login reports a refusal through its return value and out exception rather
                    // than by throwing, so the reason is rethrown here for the outer catch to
                    // print.
                    if (!Facade.Instance.Login(args[3], args[4], out loginException))
                    {
                        throw new ApplicationException("Login refused: " + loginException.Message);
                    }
                    Console.WriteLine("Logged in as " + args[3]);

                    Console.WriteLine(Facade.Instance.TopupDailyReport(date));
                    Console.WriteLine(Facade.Instance.TopupWeeklyReport(date, true));

                    try
                    {
                        throw new InvalidOperationException("An error for the log");
                    }
                    catch (Exception ex)
                    {
                        // GetCurrentMethod makes Main the method recorded in the error row, and
                        // the returned row id is printed.
                        Console.WriteLine("Error logged as " + BusinessLayerPOS_Logging.LogErrorToDB(ex, MethodBase.GetCurrentMethod()));
                    }

                    Facade.Instance.Logout();
                }
                finally
                {
                    Facade.Terminate();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
