/*
 * Sets up database tests. The constructor empties every public table except PI_StatusInformation,
 * whose IDs are the EntityExecutionStatus values, and restarts identities so each test's first row
 * gets ID 1. Tests run one at a time because they share Db and its tables.
 */
using System.Data;
using System.Linq;
using PI.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PI.EscalationBusiness.Tests
{
    /// <summary>
    /// Each test starts on empty tables and inserts its own rows.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected static readonly Sql Db = new Sql();

        protected DatabaseTest()
        {
            Db.Run(@"DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE ' || string_agg(format('%I', tablename), ', ') || ' RESTART IDENTITY CASCADE'
                FROM pg_tables WHERE schemaname = 'public' AND tablename <> 'PI_StatusInformation'); END $$");
        }

        protected static DataRow Execution(long id)
        {
            return Db.Rows(@"SELECT * FROM ""PI_EscalationExecution"" WHERE ""ID"" = @id", "id", id).Rows[0];
        }

        protected static DataRow[] Mails()
        {
            return Db.Rows(@"SELECT * FROM ""tblMail"" ORDER BY ""ID""").Rows.Cast<DataRow>().ToArray();
        }
    }

    public class Sql : DLADOConnection
    {
        public DataTable Rows(string sql, params object[] parameters)
        {
            return Query(sql, parameters);
        }

        public object Value(string sql, params object[] parameters)
        {
            return Scalar(sql, parameters);
        }

        public long Id(string sql, params object[] parameters)
        {
            // Appends RETURNING "ID", so sql must be an INSERT that has no RETURNING clause of its
            // own.
            return (long)Scalar(sql + @" RETURNING ""ID""", parameters);
        }

        public int Run(string sql, params object[] parameters)
        {
            return Execute(sql, parameters);
        }
    }
}
