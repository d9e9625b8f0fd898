#if EFCORE
using System;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Data;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using GarbeNia;
using System.Transactions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Internal;

internal static class TypeReflectionExtensions
{
    #region Extensions

    #region GetProperty

    ///<summary>Returns the named property; on an ambiguous name, when hidden members are removed, the one declared closest to the type.</summary>
    internal static PropertyInfo GetProperty(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        PropertyInfo prop = null;

        try
        {
            prop = type.GetProperty(name, bindingAttr);
        }
        catch (AmbiguousMatchException)
        {
            if (!removeHidden)
                throw;

            var properties = type.GetProperties(bindingAttr).Where(i => i.Name.Equals(name)).ToList();
            var types = properties.Select(i => i.DeclaringType).ToList();

            while (type != typeof(object) && type != null)
            {
                if (types.Any(i => i == type))
                {
                    prop = properties.Single(i => i.DeclaringType == type);
                    break;
                }

                type = type.BaseType;
            }
        }

        return prop;
    }
    #endregion
    #region GetField

    ///<summary>Returns the named field; on an ambiguous name, when hidden members are removed, the one declared closest to the type.</summary>
    internal static FieldInfo GetField(this Type type, string name, BindingFlags bindingAttr, bool removeHidden)
    {
        FieldInfo field = null;

        try
        {
            field = type.GetField(name, bindingAttr);
        }
        catch (AmbiguousMatchException)
        {
            if (!removeHidden)
                throw;

            var fields = type.GetFields(bindingAttr).Where(i => i.Name.Equals(name)).ToList();
            var types = fields.Select(i => i.DeclaringType).ToList();

            while (type != typeof(object) && type != null)
            {
                if (types.Any(i => i == type))
                {
                    field = fields.Single(i => i.DeclaringType == type);
                    break;
                }

                type = type.BaseType;
            }
        }
        return field;
    }
    #endregion
    #endregion
}
#endif
