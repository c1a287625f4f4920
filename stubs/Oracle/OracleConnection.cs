// Stand-in for Oracle.ManagedDataAccess.Client.OracleConnection: no Oracle server can be reached
// here, so opening fails as the real driver does when no listener answers.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleException : DbException
    {
        public OracleException(int number, string message) : base(message) { Number = number; }
        public int Number { get; }
    }

    public sealed class OracleConnection : DbConnection
    {
        public OracleConnection(string connectionString) { ConnectionString = connectionString; }
        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        public override void Open() => throw new OracleException(12541, "ORA-12541: TNS:no listener");
        public override void Close() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        /// <summary>
        /// The real OracleConnection returns a new OracleCommand here, even before Open; this stub
        /// throws NotSupportedException instead.
        /// </summary>
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
    }
}
