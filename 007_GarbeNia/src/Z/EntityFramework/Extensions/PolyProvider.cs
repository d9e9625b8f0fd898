/*
 * Picks a provider description for a DbConnection and clones SQL Server parameters.
 * GetBaseProvider unwraps EntityConnection and any connection exposing a BaseConnection property,
 * recursing until it reaches a recognised type. It returns an IPolyProvider that reports whether
 * several statements may share one command, the parameter limit, and how table and column names
 * are escaped. SqlPolyProvider.Clone copies a parameter by invoking its type's non-public
 * CloneHelper through a compiled expression delegate cached in a static field, then renames the
 * copy.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Pairs a synchronous and an asynchronous callback over a DbDataReader.
    /// </summary>
    public class PolyCommandSetCallbackAction
    {
        public Action<DbDataReader> Action;
        public Func<DbDataReader, Task> ActionAsync;
    }


    /// <summary>
    /// Returned for the EffortConnection case: one statement per command, no practical parameter
    /// limit, and names passed through unchanged.
    /// </summary>
    public class EffortPolyProvider : IPolyProvider
    {
        public bool AllowMultipleStatement
        {
            get { return false; }
        }

        private readonly int maximumParameter = int.MaxValue;

        public int MaximumParameter
        {
            get { return maximumParameter; }
        }

        public string EscapeTableName(string tableName)
        {
            return tableName;
        }

        public string EscapeColumnName(string columnName)
        {
            return columnName;
        }
    }

    public class PolyProvider
    {
        /// <summary>
        /// Checks run in order: direct SqlConnection, EntityConnection, BaseConnection wrappers,
        /// known type-name prefixes, then exact type names.
        /// </summary>
        public static IPolyProvider GetBaseProvider(DbConnection connection)
        {
            if (connection is SqlConnection)
            {
                return new SqlPolyProvider();
            }

            // Recursing on StoreConnection resolves an EF connection to the provider of the store
            // it wraps.
            var stateConnection = connection as System.Data.Entity.Core.EntityClient.EntityConnection;

            if (stateConnection != null)
            {
                return PolyProvider.GetBaseProvider(stateConnection.StoreConnection);
            }



            var baseTypename = connection.GetType().FullName;
            // A public instance property named BaseConnection marks a wrapper. Its value is cast
            // to DbConnection and resolved recursively.
            var baseConnection = connection.GetType().GetProperty("BaseConnection");

            if (baseConnection != null)
            {
                return PolyProvider.GetBaseProvider((DbConnection)baseConnection.GetValue(connection, null));
            }


            // Connections whose full type name starts with one of these prefixes, and that exposed
            // no BaseConnection, are still treated as SQL Server.
            if (baseTypename.StartsWith("HibernatingRhinos.Profiler.Appender") || baseTypename.StartsWith("StackExchange.Profiling.Data") || baseTypename.StartsWith("Glimpse.Ado.AlternateType.GlimpseDbConnection"))
            {
                return new SqlPolyProvider();
            }

            // Matching by full type name needs no compile-time reference to these assemblies;
            // unknown types throw.
            switch (connection.GetType().FullName)
            {
                case "Microsoft.Data.SqlClient.SqlConnection":
                    // Same provider with the flag set, which sends Clone down its reflection-based
                    // path.
                    return new SqlPolyProvider { IsMicrosoftDataSqlClient = true };

                case "Effort.Provider.EffortConnection":
                    return new EffortPolyProvider();

                case "System.Data.SqlServerCe.SqlCeConnection":
                    return new SqlServerCePolyProvider();

                default:
                    throw new Exception("Oops! connection not supported");
            }
        }
    }

    public class SqlPolyProvider : IPolyProvider
    {
        /// <summary>
        /// Selects which of the two cloning paths Clone takes; GetBaseProvider sets it only for
        /// Microsoft.Data.SqlClient.
        /// </summary>
        private bool isMicrosoftDataSqlClient;
        internal bool IsMicrosoftDataSqlClient
        {
            get { return isMicrosoftDataSqlClient; }
            set { isMicrosoftDataSqlClient = value; }
        }

        public bool AllowMultipleStatement
        {
            get { return true; }
        }
        
        /// <summary>
        /// Kept just under SQL Server's limit of 2100 parameters per request.
        /// </summary>
        private readonly int  maximumParameter = 2098;
        /// <summary>
        /// Delegates are compiled on first use and reused by later calls.
        /// </summary>
        public static Action<SqlParameter, SqlParameter> Call_SqlParameter_Clone;
        
        public static Action<DbParameter, DbParameter> Call_SqlParameter_Clone2;

        /// <summary>
        /// providerInfo is cast directly to SqlPolyProvider, so another provider type throws
        /// InvalidCastException.
        /// </summary>
        public static System.Data.Common.DbParameter Clone(System.Data.Common.DbParameter @this, string newName, IPolyProvider providerInfo)
        {
            DbParameter cloneParameter = null;
            if (!((SqlPolyProvider)providerInfo).IsMicrosoftDataSqlClient)
            {
                SqlParameter cloneParameter2 = new SqlParameter();
                if (Call_SqlParameter_Clone == null)
                {
                    // CloneHelper is found as a non-public instance method taking a SqlParameter.
                    // The compiled lambda calls source.CloneHelper(destination) without a
                    // reflection Invoke on each call.
                    var method =
                        typeof(SqlParameter)
                            .GetMethod("CloneHelper",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                                null,
                                new System.Type[] { typeof(SqlParameter) },
                                null);

                    var thisParam = System.Linq.Expressions.Expression.Parameter(typeof(SqlParameter));
                    var cloneParamSqlParamter = System.Linq.Expressions.Expression.Parameter(typeof(SqlParameter));
                    Call_SqlParameter_Clone = System.Linq.Expressions.Expression.Lambda<System.Action<SqlParameter, SqlParameter>>(
                    System.Linq.Expressions.Expression.Call(thisParam, method, cloneParamSqlParamter),
                    thisParam,
                    cloneParamSqlParamter).Compile();
                }

                Call_SqlParameter_Clone(((SqlParameter)@this), cloneParameter2);
                cloneParameter = cloneParameter2;
            }
            else
            {
                // The Microsoft.Data.SqlClient parameter type is not referenced here, so the empty
                // copy comes from the source type's public parameterless constructor.
                cloneParameter = (DbParameter)@this.GetType().GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new System.Type[0], null).Invoke(null);

                if (Call_SqlParameter_Clone2 == null)
                {
                    var method =
                        @this
                            .GetType()
                            .GetMethod("CloneHelper",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                                null,
                                new System.Type[] { @this.GetType() },
                                null);

                    if (method == null)
                    {
                        throw new System.Exception("NEED TEXT!");
                    }

                    // The lambda is typed on DbParameter and converts both arguments to the
                    // runtime parameter type before calling CloneHelper. That lets it be stored in
                    // a field whose type is fixed at compile time.
                    var thisParam = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                    var cloneParamSqlParamter = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                    var convertToTypeThis = System.Linq.Expressions.Expression.Convert(thisParam, @this.GetType());
                    var convertToTypeCloneParameter = System.Linq.Expressions.Expression.Convert(cloneParamSqlParamter, @this.GetType());
                    var actionTypeParam = typeof(System.Action<,>).MakeGenericType(@this.GetType(), @this.GetType());
                    Call_SqlParameter_Clone2 = System.Linq.Expressions.Expression.Lambda<System.Action<DbParameter, DbParameter>>(System.Linq.Expressions.Expression.Call(convertToTypeThis, method, convertToTypeCloneParameter), thisParam, cloneParamSqlParamter).Compile();
                }

                Call_SqlParameter_Clone2(@this, cloneParameter);
            }

                

            // Renaming happens after CloneHelper has run, so the returned parameter carries
            // newName.
            cloneParameter.ParameterName = newName;
            return cloneParameter;
        }

        public int MaximumParameter
        {
            get { return maximumParameter; }
        }

        public string EscapeTableName(string tableName)
        {
            return tableName;
        }

        public string EscapeColumnName(string columnName)
        {
            return columnName;
        }

    }

    /// <summary>
    /// Same parameter limit as SqlPolyProvider, but only one statement per command.
    /// </summary>
    public class SqlServerCePolyProvider : IPolyProvider
    {
        public bool AllowMultipleStatement
        {
            get { return false; }
        }

        private readonly int maximumParameter = 2098;

        public int MaximumParameter
        {
            get { return maximumParameter; }
        }

        public string EscapeTableName(string tableName)
        {
            return tableName;
        }

        public string EscapeColumnName(string columnName)
        {
            return columnName;
        }
    }
}
