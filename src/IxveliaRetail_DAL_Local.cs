/*
 * Writes error records to the local PostgreSQL database through Npgsql, using the connection
 * string set on the static ConnectionString property. Error_Insert opens its own connection for
 * each call, binds every argument as a numbered parameter and returns the id the database gives
 * the new row. Nothing is kept between calls, so each logged error costs one connection open and
 * one round trip.
 */
using System;
using Npgsql;

namespace IxveliaRetail_DAL_Local
{
    /// <summary>
    /// The local database (sql/IxveliaRetail_Local.sql), on PostgreSQL.
    /// </summary>
    public static class IxveliaRetailDAL_Local
    {
        /// <summary>
        /// Must be set before Error_Insert runs; it is read on every call, so changing it sends
        /// later inserts to the new database.
        /// </summary>
        public static String ConnectionString { get; set; }

        public static String IsFresh
        {
            get { return Convert.ToString('q'); }
        }

        /// <summary>
        /// Writes one row to the error table and returns its id.
        /// </summary>
        public static Guid Error_Insert(String appName, String moduleAssembly, String moduleClass, String moduleMethod,
                        String exceptionType, String exceptionMessage, String exceptionInnerType, String exceptionInnerMessage,
                        String exceptionInnerInnerType, String exceptionInnerInnerMessage,
                        String exceptionInnerInnerInnerType, String exceptionInnerInnerInnerMessage,
                        String stackTrace, Guid storeId, Guid terminalId, Guid shiftId, Guid userId)
        {
            // Connection and command are disposed when the method returns or throws, so a failed
            // insert leaves no connection open.
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(
                "INSERT INTO Error (AppName, ModuleAssembly, ModuleClass, ModuleMethod, " +
                "ExceptionType, ExceptionMessage, ExceptionInnerType, ExceptionInnerMessage, " +
                "ExceptionInnerInnerType, ExceptionInnerInnerMessage, ExceptionInnerInnerInnerType, ExceptionInnerInnerInnerMessage, " +
                "StackTrace, StoreId, TerminalId, ShiftId, UserId) VALUES " +
                "(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16) RETURNING Id", connection))
            {
                // The values follow the column order of the INSERT so that index i fills @p{i};
                // reordering one list without the other puts values into the wrong columns.
                object[] values = { appName, moduleAssembly, moduleClass, moduleMethod,
                        exceptionType, exceptionMessage, exceptionInnerType, exceptionInnerMessage,
                        exceptionInnerInnerType, exceptionInnerInnerMessage,
                        exceptionInnerInnerInnerType, exceptionInnerInnerInnerMessage,
                        stackTrace, storeId, terminalId, shiftId, userId };
                for (int i = 0; i < values.Length; i++)
                {
                    // A null string becomes DBNull and is stored as SQL NULL, so an exception
                    // without an inner exception leaves the inner columns NULL.
                    command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                }

                connection.Open();
                // RETURNING Id makes ExecuteScalar yield the new row's id, which is cast to Guid.
                return (Guid)command.ExecuteScalar();
            }
        }
    }
}
