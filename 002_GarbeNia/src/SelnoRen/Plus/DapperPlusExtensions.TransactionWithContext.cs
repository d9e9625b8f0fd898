using GarbeNia;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
 #if NETSTANDARD || NETFRAMEWORK || NETCOREAPP || NET5_0_OR_GREATER || NET6_0_OR_GREATER || NET7_0_OR_GREATER || NET8_0_OR_GREATER || NET9_0_OR_GREATER
using System.Runtime.CompilerServices;
 #endif
using System.Threading.Tasks;

 #pragma warning disable 1591
namespace SelnoRen.Plus
{
    /// <summary>
    /// A class representing DapperPlus extensions
    /// </summary>
    public static partial class DapperPlusExtensions
    {
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item, params System.Func<T, object> [] selectors)
        {
           return UseBulkOptions(transaction, context, static _ => { }).BulkSynchronizeAsync<T>(mapperKey, item, selectors);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return UseBulkOptions(transaction, context, static _ => { }).BulkSynchronizeAsync<T>(mapperKey, items, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, params T[] items)
        {
           return BulkSynchronize<T>(transaction, context, null, items);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, T item, params System.Func<T, object> [] selectors)
        {
           return BulkSynchronize<T>(transaction, context, null, item, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return BulkSynchronize<T>(transaction, context, null, items, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, params T[] items)
        {
 #pragma warning restore 1591
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Synchronize, items);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item, params System.Func<T, object> [] selectors)
        {
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Synchronize, item, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Synchronize, items, selectors);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, params T[] items)
        {
           return BulkUpdateAsync<T>(transaction, context, null, items);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item, params System.Func<T, object> [] selectors)
        {
           return BulkUpdateAsync<T>(transaction, context, null, item, selectors);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return BulkUpdateAsync<T>(transaction, context, null, items, selectors);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, params T[] items)
        {
           return UseBulkOptions(transaction, context, static _ => { }).BulkUpdateAsync<T>(mapperKey, items);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item, params System.Func<T, object> [] selectors)
        {
           return UseBulkOptions(transaction, context, static _ => { }).BulkUpdateAsync<T>(mapperKey, item, selectors);
        }
        
        public static Task<DapperPlusActionSetForAsync<T>> BulkUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return UseBulkOptions(transaction, context, static _ => { }).BulkUpdateAsync<T>(mapperKey, items, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, params T[] items)
        {
           return BulkUpdate<T>(transaction, context, null, items);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, T item, params System.Func<T, object> [] selectors)
        {
           return BulkUpdate<T>(transaction, context, null, item, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return BulkUpdate<T>(transaction, context, null, items, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, params T[] items)
        {
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Update, items);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item, params System.Func<T, object> [] selectors)
        {
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Update, item, selectors);
        }
        
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, IEnumerable<T> items, params System.Func<T, object> [] selectors)
        {
           return new DapperPlusActionSet<T>(context, transaction, mapperKey, DapperPlusActionKind.Update, items, selectors);
        }
        
        public static Task SingleDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           return SingleDeleteAsync<T>(transaction, context, null, item);
        }
        
        public static Task SingleDeleteAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           return options.BulkDeleteAsync<T>(mapperKey, new List<T>{item});
        }
        
        public static void SingleDelete<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           SingleDelete<T>(transaction, context, null, item);
        }
        
        public static void SingleDelete<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           options.BulkDelete<T>(mapperKey, new List<T>{item});
        }
        
        public static Task SingleInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           return SingleInsertAsync<T>(transaction, context, null, item);
        }
        
        public static Task SingleInsertAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           return options.BulkInsertAsync<T>(mapperKey, new List<T>{item});
        }
        
        public static void SingleInsert<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           SingleInsert<T>(transaction, context, null, item);
        }
        
        public static void SingleInsert<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           options.BulkInsert<T>(mapperKey, new List<T>{item});
        }
        
        public static Task SingleMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           return SingleMergeAsync<T>(transaction, context, null, item);
        }
        
        public static Task SingleMergeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           return options.BulkMergeAsync<T>(mapperKey, new List<T>{item});
        }
        
        public static Task SingleSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           return SingleSynchronizeAsync<T>(transaction, context, null, item);
        }
        
        public static Task SingleSynchronizeAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           return options.BulkSynchronizeAsync<T>(mapperKey, new List<T>{item});
        }
        
        public static Task SingleUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           return SingleUpdateAsync<T>(transaction, context, null, item);
        }
        
        public static Task SingleUpdateAsync<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           return options.BulkUpdateAsync<T>(mapperKey, new List<T>{item});
        }
        
        public static void SingleUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           SingleUpdate<T>(transaction, context, null, item);
        }
        
        public static void SingleUpdate<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           options.BulkUpdate<T>(mapperKey, new List<T>{item});
        }
        
        public static void SingleSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           SingleSynchronize<T>(transaction, context, null, item);
        }
        
        public static void SingleSynchronize<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           options.BulkSynchronize<T>(mapperKey, new List<T>{item});
        }
        
        public static void SingleMerge<T>(this IDbTransaction transaction, DapperPlusContext context, T item)
        {
           SingleMerge<T>(transaction, context, null, item);
        }
        
        public static void SingleMerge<T>(this IDbTransaction transaction, DapperPlusContext context, string mapperKey, T item)
        {
           var options = UseBulkOptions(transaction, context, static _ => { });
           options.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(options.BulkOptionsBuilder);
           options.BulkMerge<T>(mapperKey, new List<T>{item});
        }
        
        public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbTransaction transaction, DapperPlusContext context, System.Action<BulkOperation> bulkOptionsBuilder)
        {
            return new DapperPlusActionSetRoot<object>(context, transaction, bulkOptionsBuilder);
        }
        
        public static DapperPlusActionSetRoot<object> UseBulkOptions(this IDbTransaction transaction, DapperPlusContext context, BulkOperationOptions options)
        {
            return UseBulkOptions(transaction, context, options.ToAction());
        }
    }
}
