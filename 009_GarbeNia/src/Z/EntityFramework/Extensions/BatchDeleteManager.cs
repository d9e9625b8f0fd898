/*
 * Keeps batch-delete settings in static fields behind plain get/set properties, so one value is
 * shared by every caller and a change affects all later readers.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions;


namespace Z.EntityFramework.Extensions 
{
    public class BatchDeleteManager
    {
        /// <summary>
        /// Starts as true until a caller sets it otherwise.
        /// </summary>
        static bool  useMySqlSchema = true;
        public static bool UseMySqlSchema
        {
            get { return useMySqlSchema; }
            set { useMySqlSchema = value; }
        }

        /// <summary>
        /// Stays null until assigned, and nothing here invokes it.
        /// </summary>
        static Action<BatchDelete>  batchDeleteBuilder;
        public static Action<BatchDelete> BatchDeleteBuilder
        {
            get { return batchDeleteBuilder; }
            set { batchDeleteBuilder = value; }
        }

        static bool  isInMemoryQuery;
        public static bool IsInMemoryQuery
        {
            get { return isInMemoryQuery; }
            set { isInMemoryQuery = value; }
        }
    }
}
