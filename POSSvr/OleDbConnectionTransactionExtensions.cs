/*
 * Finds the OleDbTransaction that is currently active on an open OleDbConnection by reading
 * internal members through reflection, and attaches it to commands. The static constructor looks
 * up the non-public GetOpenConnection method and the LocalTransaction property on its return type
 * once, then compiles an expression that chains them into a delegate; if either member is missing,
 * type initialization throws. GetActiveTransaction requires an open connection, and
 * WithTransactionSet uses it so that a command joins whatever transaction the connection already
 * has.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq.Expressions;
using System.Reflection;

#pragma warning disable 1591

namespace POSSvr
{
    public static class OleDbConnectionTransactionExtensions    
    {
        private static readonly Func<OleDbConnection, OleDbTransaction> GetTransaction;

        static OleDbConnectionTransactionExtensions()
        {
            Type underlying = typeof(OleDbConnection);
            MethodInfo getOpenConnection = underlying.GetMethod("GetOpenConnection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (getOpenConnection == null)
            {
                throw new InvalidOperationException("Could not find the GetOpenConnection() internal method on OleDbConnection");
            }
            Type openConnectionType = getOpenConnection.ReturnType;
            PropertyInfo transaction = openConnectionType.GetProperty("LocalTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
            if (transaction == null)
            {
                throw new InvalidOperationException("Could not find the LocalTransaction property on OleDbConnectionInternal");
            }

            ParameterExpression oleDbConnection = Expression.Parameter(typeof(OleDbConnection));
            var innerConnection = Expression.Call(oleDbConnection, getOpenConnection);
            var localTransaction = Expression.Property(innerConnection, transaction);
            // The expression is compiled once so each later call avoids reflection; the delegate
            // evaluates connection.GetOpenConnection().LocalTransaction.
            var lambda = Expression.Lambda<Func<OleDbConnection, OleDbTransaction>>(localTransaction, new[] { oleDbConnection });
            GetTransaction = lambda.Compile();
        }
        public static OleDbCommand WithTransactionSet(this OleDbCommand command)
        {
            if (command.Connection == null)
            {
                throw new InvalidOperationException("Command does not have a Connection set");
            }

            OleDbTransaction activeTransaction = command.Connection.GetActiveTransaction();

            // When no transaction is active the result is null, and any transaction the command
            // holds is cleared.
            if (!Equals(command.Transaction, activeTransaction))
            {
                command.Transaction = activeTransaction;
            }
            return command;
        }

        public static OleDbTransaction GetActiveTransaction(this OleDbConnection connection)
        {
            // Closed or otherwise non-open connections are rejected before the compiled delegate
            // runs.
            if (connection.State != ConnectionState.Open)
            {
                throw new ArgumentOutOfRangeException("connection", "Connection is not open");
            }

            return GetTransaction(connection);
        }


    }

}
