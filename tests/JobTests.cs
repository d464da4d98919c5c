/*
 * Tests of reports, error logging and serial numbers against the same database and server. Report
 * tests log in and compare each call's text with what the server answers for that call name and
 * period. Error-logging tests write rows through BusinessLayerPOS_Logging and read them back with
 * Npgsql by the returned id. The serial test seeds a registry value, runs the serial thread and
 * checks the five strings it leaves in IxveliaRetailSettings. The report and logging classes
 * derive from FacadeTest, so the facade is terminated after each of their tests.
 */
using System;
using System.Reflection;
using IxveliaRetail_Common;
using Microsoft.Win32;
using Npgsql;
using Xunit;
using Facade = RaldaNex.RaldaNex;

namespace RaldaNex.Tests
{
    public class ReportTests : FacadeTest
    {
        /// <summary>
        /// Fixed so that the expected periods and totals below stay the same from run to run.
        /// </summary>
        static readonly DateTime Day = new DateTime(2026, 12, 8);

        [Fact]
        public void EachReportAnswersItsOwn()
        {
            Exception remoteLoginException;
            var layer = Init(Facade.enumAppType.POS);
            Assert.True(layer.Login("maria", "maria-pass", out remoteLoginException));

            // The calls and the names below must stay in the same order, since index i pairs each
            // call with the name the server puts at the start of its answer.
            var reports = new Func<String>[]
            {
                () => layer.TopupDailyReport(Day),
                () => layer.TopupSupervisorDailyReport(Day),
                () => layer.TopupDailyDetailReport(Day),
                () => layer.TopupWeeklyReport(Day, true),
                () => layer.TopupWeeklySupervisorReport(Day, true),
                () => layer.TopupSettlementReport(Day, true),
                () => layer.TopupDailyReportBilling(Day),
                () => layer.TopupDailyDetailReportBilling(Day),
                () => layer.BillingSettlementReport(Day, true),
            };
            var names = new[]
            {
                "TopupDailyReport", "TopupSupervisorDailyReport", "TopupDailyDetailReport",
                "TopupWeeklyReport", "TopupWeeklySupervisorReport", "TopupSettlementReport",
                "TopupDailyReportBilling", "TopupDailyDetailReportBilling", "BillingSettlementReport",
            };
            for (int i = 0; i < reports.Length; i++)
            {
                // Only a prefix is checked, the name then the year, month and first digit of the
                // day, because weekly answers begin with the first day of the week rather than Day
                // itself.
                Assert.StartsWith(names[i] + " 2026-12-0", reports[i]());
            }
        }

        [Fact]
        public void ReportsCarryTheTotalsOfTheirPeriod()
        {
            Exception remoteLoginException;
            var layer = Init(Facade.enumAppType.Admin);
            Assert.True(layer.Login("maria", "maria-pass", out remoteLoginException));

            // The daily answer is the report name and date, then the period's count and total,
            // e.g. 2 rows totalling 25.50 on Day.
            Assert.Equal("TopupDailyReport 2026-12-08\ncount 2 total 25.50", layer.TopupDailyReport(Day));
            // currentWeek true gives the week that holds Day, with 4 rows totalling 52.75, while
            // false gives the week before, with 1 row of 5.00.
            Assert.Equal("TopupWeeklyReport 2026-12-07 to 2026-12-13\ncount 4 total 52.75", layer.TopupWeeklyReport(Day, true));
            Assert.Equal("TopupWeeklyReport 2026-11-30 to 2026-12-06\ncount 1 total 5.00", layer.TopupWeeklyReport(Day, false));
        }

        [Fact]
        public void ReportWithoutLoginThrowsTheServersReason()
        {
            var layer = Init(Facade.enumAppType.POS);
            // With no session sent, the server refuses, and Post throws with its reason as the
            // message.
            var ex = Assert.Throws<ApplicationException>(() => layer.TopupDailyReport(Day));
            Assert.Equal("Not logged in", ex.Message);
        }
    }

    public class ErrorLoggingTests : FacadeTest
    {
        /// <summary>
        /// The caller disposes the reader; Read is asserted so that a missing id fails here.
        /// </summary>
        static NpgsqlDataReader ReadRow(NpgsqlConnection connection, Guid id)
        {
            var command = new NpgsqlCommand("SELECT * FROM Error WHERE Id = @id", connection);
            command.Parameters.AddWithValue("id", id);
            var reader = command.ExecuteReader();
            Assert.True(reader.Read());
            return reader;
        }

        /// <summary>
        /// Throwing fills the stack trace, which an exception built with new lacks, so the logged
        /// StackTrace names Thrown.
        /// </summary>
        static Exception Thrown(Exception ex)
        {
            try { throw ex; }
            catch (Exception caught) { return caught; }
        }

        [Fact]
        public void ErrorRowHoldsThreeInnerLevelsAndTheSettingsIds()
        {
            // Only the local database is needed, so the remote setup is skipped.
            Init(Facade.enumAppType.POS, doRemoteInit: false);
            IxveliaRetailSettings.StoreId = Guid.NewGuid();
            IxveliaRetailSettings.TerminalId = Guid.NewGuid();
            IxveliaRetailSettings.ShiftId = Guid.NewGuid();
            IxveliaRetailSettings.UserId = Guid.NewGuid();
            // Five levels are nested but the row has columns for only the outer exception and
            // three inner ones, so "inner 4" is not stored.
            var ex = Thrown(new InvalidOperationException("outer",
                        new ArgumentException("inner",
                            new FormatException("inner 2",
                                new TimeoutException("inner 3", new Exception("inner 4"))))));

            // Passing the current method makes ModuleClass and ModuleMethod this test's class and
            // method.
            Guid id = BusinessLayerPOS_Logging.LogErrorToDB(ex, MethodBase.GetCurrentMethod());

            using (var connection = new NpgsqlConnection(Db))
            {
                connection.Open();
                using (var row = ReadRow(connection, id))
                {
                    Assert.Equal("ErrorLoggingTests", row["ModuleClass"]);
                    Assert.Equal("ErrorRowHoldsThreeInnerLevelsAndTheSettingsIds", row["ModuleMethod"]);
                    Assert.Equal("InvalidOperationException", row["ExceptionType"]);
                    Assert.Equal("outer", row["ExceptionMessage"]);
                    Assert.Equal("ArgumentException", row["ExceptionInnerType"]);
                    Assert.Equal("FormatException", row["ExceptionInnerInnerType"]);
                    Assert.Equal("inner 3", row["ExceptionInnerInnerInnerMessage"]);
                    Assert.Contains("Thrown", (String)row["StackTrace"]);
                    Assert.Equal(IxveliaRetailSettings.StoreId, row["StoreId"]);
                    Assert.Equal(IxveliaRetailSettings.TerminalId, row["TerminalId"]);
                    Assert.Equal(IxveliaRetailSettings.ShiftId, row["ShiftId"]);
                    Assert.Equal(IxveliaRetailSettings.UserId, row["UserId"]);
                }
            }
        }

        [Fact]
        public void MethodComesFromTheIxveliaExceptionWhenNoneIsGiven()
        {
            Init(Facade.enumAppType.POS, doRemoteInit: false);
            // With no method given, the IxveliaException's CurrentMethod supplies the module, here
            // the facade's Terminate.
            Guid id = BusinessLayerPOS_Logging.LogErrorToDB(new IxveliaException("failed", typeof(Facade).GetMethod("Terminate")));
            // A plain exception without a method is recorded with the logging class as
            // ModuleClass.
            Guid plainId = BusinessLayerPOS_Logging.LogErrorToDB(new Exception("failed"));

            using (var connection = new NpgsqlConnection(Db))
            {
                connection.Open();
                using (var row = ReadRow(connection, id))
                {
                    Assert.Equal("RaldaNex", row["ModuleClass"]);
                    Assert.Equal("Terminate", row["ModuleMethod"]);
                    // An exception without an inner one leaves the inner columns NULL.
                    Assert.True(row.IsDBNull(row.GetOrdinal("ExceptionInnerType")));
                }
                using (var row = ReadRow(connection, plainId))
                {
                    Assert.Equal("BusinessLayerPOS_Logging", row["ModuleClass"]);
                }
            }
        }

        [Fact]
        public void NullExceptionAndUnreachableDatabaseGiveEmptyId()
        {
            // A null exception gives Guid.Empty instead of throwing.
            Assert.Equal(Guid.Empty, BusinessLayerPOS_Logging.LogErrorToDB(null));

            Facade.AppType = Facade.enumAppType.POS;
            // The connection string points at a closed port, so SafeLogErrorToDB cannot connect
            // and returns Guid.Empty instead of throwing.
            Facade.Init("Host=127.0.0.1;Port=" + ClosedPort() + ";Username=postgres", false, "key");
            Assert.Equal(Guid.Empty, BusinessLayerPOS_Logging.SafeLogErrorToDB(new Exception("failed")));
        }
    }

    public class SerialNumberTests
    {
        [Fact]
        public void SerialThreadSetsFiveSerials()
        {
            // Writes AltKey under the key IxveliaRegistry reads, so the fifth serial has a known
            // suffix.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvelia\IxveliaRetail"))
            {
                key.SetValue("AltKey", "ALT-1234");
            }
            IxveliaRetailSettings.IsIxveliaRetail = true;
            bool started = false, ready = false;
            // These are static events, so the handlers stay subscribed after the test ends.
            ClientSerialEngine.SerialStarted += (s, e) => started = true;
            ClientSerialEngine.SerialReady += (s, e) => ready = true;

            ClientSerialEngine.InitSerialNumbers_OnThread();
            // Joining before the asserts means they see the thread's finished results.
            ClientSerialEngine.JoinBackgroundThread_AndThrowExceptionIfOccured(false);

            Assert.True(started && ready);
            String[] serials = IxveliaRetailSettings.LocalSerialNumbers;
            Assert.Equal(5, serials.Length);
            // The expected formats are 16 hex digits, then 8, 10 and 12 decimal digits, then the
            // machine name joined to the registry value with a hyphen.
            Assert.Matches("^[0-9A-F]{16}$", serials[0]);
            Assert.Matches("^[0-9]{8}$", serials[1]);
            Assert.Matches("^[0-9]{10}$", serials[2]);
            Assert.Matches("^[0-9]{12}$", serials[3]);
            Assert.Equal(Environment.MachineName + "-ALT-1234", serials[4]);
        }
    }
}
