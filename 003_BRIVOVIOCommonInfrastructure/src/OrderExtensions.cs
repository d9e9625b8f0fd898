using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// IQueryable<T>™ ±¿©’π”√¿©’π
    /// </summary>
    public static class OrderExtensions
    {
        //<summary>
        //»°µ√Ã÷“ª‘™◊”
        //</summary>
        //<param name="objType"></param>
        //<param name="name"></param>
        //<returns></returns>
        private static PropertyInfo GetPropertyInfo(Type objType, string name)
        {
            var properties = objType.GetProperties();
            // The match ignores letter case and takes the first public property found; the name
            // must not be null.
            return properties.FirstOrDefault(p => p.Name.ToUpper() == name.ToUpper());
        }

        /// <summary>
        /// ≈≈–Úπ»¿©’π
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query"></param>
        /// <param name="orderBy">≈≈–Úµƒ◊÷∂Œ,»Áπ˚≈≈–Úµƒ◊÷∂Œ’‚¿Ô√ª”–,‘Úµ˜”√future…Ëº∆µƒ”√Ã˧¡–±Ì»•≈≈–Ú</param>
        /// <returns></returns>
        public static IQueryable<T> Order<T>(this IQueryable<T> query, string orderBy)
        {
            // A null or empty sort string falls back to "ID", which only takes effect if T has a
            // property with that name, in any letter case.
            orderBy = string.IsNullOrEmpty(orderBy) ? "ID" : orderBy;

            var orders = new List<string>();
            // Each comma-separated part is one sort key; empty parts from doubled or trailing
            // commas are dropped.
            foreach (var p in orderBy.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Every "-" and "+" is removed, so "-Name" and "+Name" both look up the property
                // "Name".
                var name = p.Replace("-", "").Replace("+", "");
                var matchedProperty = GetPropertyInfo(typeof(T), name);
                if (matchedProperty != null)
                {
                    // A leading "-" sorts descending; a leading "+" or a bare name sorts
                    // ascending. For example "-Age,Name" gives "Age DESC,Name ASC".
                    var order = p.StartsWith("-") ? "DESC" : "ASC";
                    // The key keeps the caller's spelling, not the matched property's spelling.
                    orders.Add(name + " " + order);
                }
            }
            // Names matching no property are skipped without error; if none match, the query is
            // returned unsorted.
            if (orders.Count > 0)
            {
                var sort = string.Join(',', orders);
                return query.OrderBy(sort);
            }
            return query;
        }
    }
}
