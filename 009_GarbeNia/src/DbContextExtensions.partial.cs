/*
 * Extension methods on a DbContext that reach its underlying ObjectContext, create
 * database-specific helper objects, cache a generated model per context type and turn entity lists
 * into an IDataReader. ValidateAndPullEntries uses reflection on the framework's internal types to
 * build an update translator over the context's adapter. It then pulls modified and unchanged
 * entries from the state manager and runs constraint and referential-cycle checks without saving.
 * Failures from those stages are rethrown, with UpdateException converted by the context's own
 * wrapper. GetModel keeps one model per context type name in the shared EntityFrameworkManager
 * cache, and the ToDataReader overloads only choose arguments for CreateDataReader or
 * CreateDataReaderByName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using System.Runtime.Caching;
using GarbeNia;

namespace Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
	/// <summary>
	/// The stages run in sequence on one translator instance, so an exception at any stage stops
	/// all later stages.
	/// </summary>
	internal static void ValidateAndPullEntries(System.Data.Entity.DbContext _this)
	{
		object ocAdapter = null;
		object UpdateTranslator = null;
		ObjectContext objectContext = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)_this).ObjectContext;

		// The translator is built over this adapter, which is read from a private field of the
		// ObjectContext.
		ocAdapter = objectContext.GetType().GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objectContext);

		// The internal adapter interface is looked up by name in the ObjectContext's assembly so
		// its Connection property can be set to the connection returned by GetEntityConnection.
		objectContext.GetType().Assembly
								.GetType("System.Data.EntityClient.Internal.IEntityAdapter")
								.GetProperty("Connection").SetValue(ocAdapter, _this.Database.GetEntityConnection(), null);

		// The internal UpdateTranslator type is created by name, with the adapter passed as its
		// single constructor argument.
		UpdateTranslator = Activator.CreateInstance(objectContext.GetType().Assembly.GetType("System.Data.Mapping.Update.Internal.UpdateTranslator"), ocAdapter);

		MethodInfo _PullModifiedEntriesFromStateManager = UpdateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

		try
		{
			// MethodInfo.Invoke wraps anything the target throws in a TargetInvocationException,
			// which is why the catch below inspects InnerException rather than the caught
			// exception.
			_PullModifiedEntriesFromStateManager.Invoke(UpdateTranslator, null);
		}
		catch (Exception ex)
		{
			// An UpdateException is handed to the internal context's WrapUpdateException, and the
			// exception that method returns is thrown. Any other inner exception is rethrown as
			// is.
			if (ex.InnerException is UpdateException)
			{
				var _internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_this);
				var methodInfo = _internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
				throw (Exception)methodInfo.Invoke(_internalContext, new object[] { ex.InnerException });
			}
			else
			{
				throw ex.InnerException;
			}
		}

		// Unchanged entries are pulled after the modified ones, on the same translator.
		UpdateTranslator.GetType().GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(UpdateTranslator, null);

		// The constraint validator is read from a field of the translator, so it belongs to this
		// translator instance.
		var _constraintValidator = UpdateTranslator.GetType().GetField("_constraintValidator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(UpdateTranslator);
		MethodInfo _ValidateConstraints = _constraintValidator.GetType().GetMethod("ValidateConstraints", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

		try
		{
			// Failures here get the same unwrap-and-convert treatment as the pull of modified
			// entries.
			_ValidateConstraints.Invoke(_constraintValidator, null);
		}
		catch (Exception ex)
		{
			if (ex.InnerException is UpdateException)
			{
				var _internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_this);
				var methodInfo = _internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
				throw (Exception)methodInfo.Invoke(_internalContext, new object[] { ex.InnerException });
			}
			else
			{
				throw ex.InnerException;
			}
		}

		// KeyManager is a non-public property of the translator.
		var keyManager = UpdateTranslator.GetType()
									.GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UpdateTranslator, null);

		try
		{
			// The empty Type array selects the parameterless overload, so an overload that takes
			// parameters is never matched.
			keyManager.GetType().GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null).Invoke(keyManager, null);
		}
		catch (Exception ex)
		{
			if (ex.InnerException is UpdateException)
			{
				var _internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_this);
				var methodInfo = _internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
				throw (Exception)methodInfo.Invoke(_internalContext, new object[] { ex.InnerException });
			}
			else
			{
				throw ex.InnerException;
			}
		}
	}
	#region BulkSaveChanges
	#region BulkSaveChanges
	#endregion

	#endregion

	#region Database
	/// <summary>
	/// Get the <see cref="Z.EntityFramework.Extensions.MySqlDatabase"/> object from the <see cref="System.Data.Entity.DbContext"/>
	/// to perform database actions.
	/// </summary>
	/// <param name="this">The this.</param>
	public static Z.EntityFramework.Extensions.MySqlDatabase MySqlDatabase(
	this System.Data.Entity.DbContext @this)
	{
		// This accessor and the other database accessors below build a new wrapper around the
		// context on every call. Nothing is cached.
		return new Z.EntityFramework.Extensions.MySqlDatabase(@this);
	}

	/// <summary>
	/// The oracle database.
	/// </summary>
	/// <param name="this">
	/// The this.
	/// </param>
	public static Z.EntityFramework.Extensions.OracleDevArtDatabase OracleDevArtDatabase(
		this System.Data.Entity.DbContext @this)
	{
		return new Z.EntityFramework.Extensions.OracleDevArtDatabase(@this);
	}

	/// <summary>
	/// The Sql CE database.
	/// </summary>
	/// <param name="this">
	/// The this.
	/// </param>
	public static Z.EntityFramework.Extensions.SqlCeDatabase SqlCeDatabase(
		this System.Data.Entity.DbContext @this)
	{
		return new Z.EntityFramework.Extensions.SqlCeDatabase(@this);
	}

	/// <summary>
	/// The sql database.
	/// </summary>
	/// <param name="this">
	/// The this.
	/// </param>
	public static Z.EntityFramework.Extensions.SqlDatabase SqlDatabase(
		this System.Data.Entity.DbContext @this)
	{
		return new Z.EntityFramework.Extensions.SqlDatabase(@this);
	}

	/// <summary>
	/// The SQLite database.
	/// </summary>
	/// <param name="this">
	/// The this.
	/// </param>
	public static Z.EntityFramework.Extensions.SQLiteDatabase SQLiteDatabase(
		this System.Data.Entity.DbContext @this)
	{
		return new Z.EntityFramework.Extensions.SQLiteDatabase(@this);
	}
	#endregion    

	#region GetModel

	/// <summary>
	/// The model is generated only when the cache has no entry for this context's type name. Later
	/// calls return the stored object.
	/// </summary>
	public static Z.EntityFramework.Extensions.Core.Infrastructure.DbModel GetModel(this System.Data.Entity.DbContext @this) 
	{
		var cache = Z.EntityFramework.Extensions.EntityFrameworkManager.Cache;
		// The key is the fixed prefix followed by whatever GetContextTypeName returns, so two
		// instances of the same context type share one entry.
		var hash = "Z.EntityFramework.Extensions.GetModel;" + GetContextTypeName(@this);

		if (cache.Contains(hash))
        {
			return (Z.EntityFramework.Extensions.Core.Infrastructure.DbModel)cache[hash];
        }

		var model = EdmxModelLoader.GenerateDbModel(@this);

		// A default CacheItemPolicy is passed, so no expiration is set on the entry.
		cache.Add(new CacheItem(hash, model), new CacheItemPolicy());

		return model;
	}
	#endregion

	#region GetObjectContext
	/// <summary>
	/// Get the ObjectContext from the DbContext. 
	/// </summary>
	/// <param name="this">The DbContext.</param>
	/// <returns>The ObjectContext found.</returns>
	public static ObjectContext GetObjectContext(this System.Data.Entity.DbContext @this)
	{
		// DbContext exposes ObjectContext only through IObjectContextAdapter, so the cast is
		// needed to reach it.
		return ((System.Data.Entity.Infrastructure.IObjectContextAdapter)@this).ObjectContext;
	}
	#endregion

    #region ToDataReader

    /// <summary>
    ///     Create an <see cref="IDataReader"/> from an <see cref="IEnumerable{T0}"/>.
    /// </summary>
    /// <typeparam name="T">The list type.</typeparam>
    /// <param name="this">The context.</param>
    /// <param name="list">The list.</param>
    /// <returns>
    /// An <see cref="IDataReader"/> to bulk copy.
    /// </returns>
    public static IDataReader ToDataReader<T>(this System.Data.Entity.DbContext @this, IEnumerable<T> list)
    {
        var type = typeof(T);

        // With no property filter, keyOnly false and addEntityColumn false, all columns of
        // typeof(T) are mapped.
        return CreateDataReader<T>(@this, list, type, null, false, false, null, false);
    }

    /// <summary>
    /// The caller supplies the mapped type instead of typeof(T).
    /// </summary>
    public static IDataReader ToDataReader<T>(this System.Data.Entity.DbContext @this, IEnumerable<T> list, Type type, bool keyOnly = false, bool addEntityColumn = false)
    {
        return CreateDataReader<T>(@this, list, type, null, keyOnly, addEntityColumn, null, false);
    }

    public static IDataReader ToDataReader<T>(this System.Data.Entity.DbContext @this, IEnumerable<T> list, string typeName, bool keyOnly = false, bool addEntityColumn = false)
    {
        // The type is passed by name and resolved through CreateDataReaderByName.
        return CreateDataReaderByName<T>(@this, list, typeName, null, keyOnly, addEntityColumn, null, false);
    }

    internal static IDataReader ToDataReaderWithColumns<T>(this System.Data.Entity.DbContext @this, IEnumerable<T> list, List<object> propertiesToInclude, bool keyOnly = false)
    {
        var type = typeof(T);

        // Only the listed properties are passed on, and addEntityColumn is always false in this
        // variant.
        return CreateDataReader<T>(@this, list, type, propertiesToInclude, keyOnly, false, null, false);
    }

    #endregion    
}
