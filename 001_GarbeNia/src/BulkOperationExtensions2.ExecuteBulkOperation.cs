/*
 * Builds the data source of a bulk operation for one entity type. Prepare assigns the context and
 * the destination table, builds the column mappings, resolves the column expressions and checks
 * query filters, then calls ExecuteBulkOperation. When the operation carries modification commands
 * from a save, PrepareDataSource indexes them by root entity and reads column values through a
 * ColumnValueCollector. Otherwise a BulkContext and ContextState are wired into an
 * EntityDataReader, with state managers chosen from the kinds the property resolvers report.
 * TryGetReferencedValue walks owned reference entries that share a table, recursing, to find a
 * provider-converted value by its flattened path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationExtensions2
{
	/// <summary>
	/// Its result is the reader assigned to Operation.DataSource. It reads from a BulkContext built
	/// here and from the ContextState that holds the cursor over its rows.
	/// </summary>
	public static void ExecuteBulkOperation<T>(this BulkOperation<T> bulkOperation, DbContext db, IEntityType entityType, IEnumerable<object> entities, BulkOperationActionType actionType) where T : class
	{
		var bulkContext = new BulkContext<T>();
		bulkContext.Context = db;
		bulkContext.Operation = bulkOperation;
		bulkContext.ActionType = actionType;
		bulkContext.EntityType = entityType;

		// The save path hands off to PrepareDataSource and returns. None of the value-generator or
		// state-manager setup below runs for it.
		if (bulkContext.Operation.ModificationCommands != null)
		{
			PrepareDataSource(bulkContext.Operation, bulkContext.Context, bulkContext.EntityType, entities);
			return;
		}

		// The list is built once, so the reader's row count and the indexes GetEntity receives
		// refer to the same rows, and a lazy sequence is not enumerated again.
		bulkContext.Values = entities.ToList();
		bulkContext.ValueGenerators = null;
		bulkContext.StateManagerCache = null;
		bulkContext.StateTracker = null;
		bulkContext.EntityZInfo = PublicExtensions.ToZInfo(bulkContext.EntityType);

		// Computed once and passed to every resolver. ValueGenerators goes by ref, so a generator
		// manager one resolver creates is seen by the resolvers after it and kept on the batch.
		bool requiresValueGeneration = bulkContext.Operation.RequiresValueGeneration();
		foreach (var item in bulkContext.Operation.PropertyResolvers)
		{
			item.Value.ResolvePropertyState<T>(bulkContext.Operation, bulkContext.Context, bulkContext.EntityType, bulkContext.ActionType, requiresValueGeneration, ref bulkContext.ValueGenerators);
		}

		bulkContext.HasOwnedNavigation = false;
		bulkContext.IsResolved = false;
		bool hasKeyValueOrIfHeaderInsert = false;
		bulkContext.IsInitialized = false;

		// Only the first matching kind in this chain is recorded. An EntryValue resolver is ignored
		// when an OwnedEntryValue or UpdateValues resolver is present.
		if (bulkContext.Operation.PropertyResolvers.Any(KeyValueKindFilters<T>.Instance.IsOwnedEntryOrUpdateValues))
		{
			bulkContext.HasOwnedNavigation = true;
		}
		else if (bulkContext.Operation.PropertyResolvers.Any(KeyValueKindFilters<T>.Instance.IsEntryValue))
		{
			bulkContext.IsResolved = true;
		}
		else if (bulkContext.Operation.PropertyResolvers.Any(KeyValueKindFilters<T>.Instance.IsKeyValueOrIfHeaderInsert))
		{
			hasKeyValueOrIfHeaderInsert = true;
		}

		// This test is separate from the chain above. Any tracked-read kind sets IsInitialized,
		// which causes the original context's state manager to be fetched below.
		if (bulkContext.Operation.PropertyResolvers.Any(KeyValueKindFilters<T>.Instance.IsReadFromTrackedEntries))
		{
			bulkContext.IsInitialized = true;
		}

		if (bulkContext.IsInitialized)
		{
			// This reads OriginalContext, not Context, so tracked values come from the context the
			// caller's entities belong to.
			bulkContext.StateTracker = (StateManager)bulkContext.Operation.OriginalContext.Database.GetService<IStateManager>();
		}

		// Using or tracking into the context puts entries in that context's own state manager.
		// Otherwise, if an entry-based kind was found, a new StateManager is built from the same
		// dependencies, so its entries stay out of the context's change tracker. With neither,
		// StateManagerCache stays null.
		if (bulkContext.Operation.UseContextStateManager || bulkContext.Operation.TrackInsertedEntities || bulkContext.Operation.TrackUpdatedEntities)
		{
			bulkContext.StateManagerCache = (StateManager)bulkContext.Context.Database.GetService<IStateManager>();
		}
		else if (bulkContext.HasOwnedNavigation | bulkContext.IsResolved | hasKeyValueOrIfHeaderInsert)
		{
			var stateManager = (StateManager)bulkContext.Context.Database.GetService<IStateManager>();
			bulkContext.StateManagerCache = new StateManager(stateManager.Dependencies);
		}

		ChangeTracker changeTracker = BulkOperationDispatcher.ChangeTrackerAccessor.Invoke(bulkContext.Operation.OriginalContext);
		// The original context's orphan-deletion timing is copied only when it is not Immediate
		// and a cache exists.
		if (bulkContext.StateManagerCache != null && changeTracker != null && changeTracker.DeleteOrphansTiming != CascadeTiming.Immediate)
		{
			bulkContext.StateManagerCache.DeleteOrphansTiming = changeTracker.DeleteOrphansTiming;
		}

		bulkContext.ModelInfo = null;
		// The reader is sized to the row count, e.g. 500 entities give a reader of 500 rows.
		bulkContext.PropertyReader = new EntityDataReader(bulkContext.Values.Count);

		var contextState = new ContextState<T>();
		contextState.Batch = bulkContext;
		// A position and LastIndex of -1 mean no row has been read yet. A CachedIndex of -1 means
		// no item is cached.
		contextState.Position = -1;
		contextState.CurrentEntity = null;
		contextState.CurrentEntry = null;
		contextState.ExistingEntry = null;
		contextState.HasPendingChange = false;
		contextState.CurrentEntityEntry = null;
		contextState.IsFirst = false;
		contextState.LastIndex = -1;
		contextState.IsEnabled = true;
		contextState.GeneratorCache = new Dictionary<int, ValueGenerator>();
		// The reader asks the ContextState for values, and GetEntity maps a row index to its
		// entity. Operation.DataSource is assigned last, once all delegates are in place.
		contextState.Batch.PropertyReader.ValueReader = contextState.ReadPropertyValue;
		contextState.CachedIndex = -1;
		contextState.CachedItem = null;
		contextState.Batch.PropertyReader.ValueSetter = contextState.WritePropertyValue;
		contextState.Batch.PropertyReader.ValueGetter = contextState.Batch.GetEntity;
		contextState.Batch.Operation.DataSource = contextState.Batch.PropertyReader;
	}

	/// <summary>
	/// The value is found by matching each reference's owned target in the same table against
	/// non-key properties by flattened path, then converting it to provider form. dependentValue is
	/// reset first, so a false result leaves it null.
	/// </summary>
	public static bool TryGetReferencedValue(DbContext context, BulkOperation bulkOperation, List<ReferenceEntry> properties, ref object dependentValue, string propertyName, EntityTypeZInfo entityTypeZInfo, EntityTypeZInfo dependentEntityTypeZInfo)
	{
		dependentValue = null;
		bool parentPropertyFound = false;
		foreach (var property in properties)
		{
			// This is null when the reference has no loaded target, and such references are
			// skipped.
			EntityTypeZInfo parentEntityTypeZInfo = property.TargetEntry?.GetInfrastructure()?.EntityType is { } e ? PublicExtensions.ToZInfo(e) : null;

			if (property.TargetEntry is not null)
			{
				if (parentEntityTypeZInfo is not null)
				{
					if (parentEntityTypeZInfo.IsOwned)
					{
						// Only owned targets stored in the same table as entityTypeZInfo are
						// searched.
						if (parentEntityTypeZInfo.TableNameWithSchema == entityTypeZInfo.TableNameWithSchema)
						{
							var properties2 = property.TargetEntry.Metadata.GetProperties();
							foreach (IProperty parentProperty in properties2)
							{
								var propZInfo = PublicExtensions.ToZInfo(parentProperty);
								// Key properties are skipped. Only a non-key property whose
								// flattened path under the dependent's inner type equals
								// propertyName matches.
								if (!propZInfo.IsKey && propZInfo.GetFlatternHierarchyPath(dependentEntityTypeZInfo.InnerEntityType) == propertyName)
								{
									var propertyEntry = property.TargetEntry.Property(parentProperty);

									parentPropertyFound = true;
									dependentValue = propertyEntry.CurrentValue;
									// The current value is converted to its provider form, so it
									// matches the column as the database stores it.
									dependentValue = propZInfo.ConvertValueToProvider(context, bulkOperation, dependentValue);
									break;
								}
							}

							if (!parentPropertyFound)
							{
								var parentProperties = property.TargetEntry.References.ToList();

								if (parentProperties.Count > 0)
								{
									// The search recurses into the owned target's own references,
									// with that owned type as the table reference, so nested owned
									// types in the same table are reached.
									parentPropertyFound = TryGetReferencedValue(context, bulkOperation, parentProperties, ref dependentValue, propertyName, parentEntityTypeZInfo, dependentEntityTypeZInfo);
								}
							}

							// The first match stops the scan of the remaining references.
							if (parentPropertyFound)
							{
								break;
							}
						}
					}
				}
			}
		}

		return parentPropertyFound;
	}

	/// <summary>
	/// Readies an operation for one entity type of a context: ties it to the context, names the
	/// destination table, maps each stored property to its column (from the modification commands
	/// of a save, else from the model), applies the column options and the query filter, and makes
	/// the entities the source.
	/// </summary>
	internal static void Prepare<T>(BulkOperation<T> bulkOperation, DbContext db, IEntityType entityType, IEnumerable<object> entities, BulkOperationActionType actionType) where T : class
	{
		// The steps run in order. The context is assigned before the table name and mappings that
		// read it, and ExecuteBulkOperation runs last because it reads the mappings and resolvers
		// built here.
		AssignContext(bulkOperation, db);
		bulkOperation.ModelEntityType = entityType;

		// A group of an IncludeGraph takes the keys of its principals, saved by the groups before.
		if (bulkOperation.SavingSelector != null && bulkOperation.SavingSelector.SelectorSet.IsEnabled && actionType != BulkOperationActionType.Delete)
		{
			// Deletes skip this step.
			BulkOperationFactory.ApplyForeignKeys(bulkOperation.SavingSelector);
		}
		SetDestinationTableName(bulkOperation, entityType, db);

		var entityTypeZInfo = PublicExtensions.ToZInfo(entityType);

		if (bulkOperation.ModificationCommands != null)
		{
			// With modification commands, the mappings come from the commands. Without them,
			// mappings are built from the model only when the user gave none, using the properties
			// including owned types mapped to the same table; AddedColumns starts empty each time.
			bulkOperation.BuildColumnMappings(entityType);
		}
		else if (!bulkOperation.HasUserColumnMappings())
		{
			var properties = new HashSet<PropertyZInfo>(entityTypeZInfo.PropertiesHashSetWithOwnedSameTableMappingLogique.Value.Select(x => PublicExtensions.ToZInfo(x)));
			bulkOperation.AddedColumns = new Dictionary<string, string>();
			bulkOperation.BuildColumnMappings(actionType, entityTypeZInfo.IsSelfHierarchy, bulkOperation.AddedColumns, entityType, new List<PropertyZInfo>(), properties, bulkOperation.PropertyResolvers);
		}

		bulkOperation.ResolveColumnExpressions();
		bulkOperation.ValidateQueryFilters(db, entities, entityType, actionType);
		bulkOperation.ExecuteBulkOperation(db, entityType, entities, actionType);
	}

	/// <summary>
	/// The commands are indexed by root entity, and the reader's rows are the given entities,
	/// looked up there by GetKey. The dictionary uses DictionaryEqualityComparer when one is set,
	/// otherwise default equality.
	/// </summary>
	public static void PrepareDataSource<T>(this BulkOperation<T> bulkOperation, DbContext db, IEntityType entityType, IEnumerable<object> entities) where T : class
	{
		var binder = new CommandParameterBinder<T>();
		binder.EntityType = entityType;
		binder.Context = db;
		binder.Operation = bulkOperation;
		binder.Keys = entities.ToList();
		binder.Commands = (binder.Operation.DictionaryEqualityComparer is null) ? new Dictionary<object, ModificationCommand>() : new Dictionary<object, ModificationCommand>(binder.Operation.DictionaryEqualityComparer);
		binder.PropertiesByName = new Dictionary<string, PropertyZInfo>();

		var entityTypeZInfo = PublicExtensions.ToZInfo(binder.EntityType);
		foreach (var item in binder.Operation.ModificationCommands)
		{
			// The key is the entity of the entry ResolveOwnedEntry returns from the command's
			// entries.
			var x = ResolveOwnedEntry(item.Entries).ToEntityEntry().Entity;
			// The same command met again for the same entity is ignored. A different command for
			// an entity already indexed throws.
			if (!binder.Commands.ContainsKey(x))
			{
				binder.Commands.Add(x, item);
			}
			else if (!ReferenceEquals(binder.Commands[x], item))
			{
				// A type with its own Equals or GetHashCode can make distinct entities collide, so
				// the message names the comparer option instead.
				if (OverridesEquality(x.GetType()))
				{
					throw new Exception("Oops! An issue happened when trying to find the root entity. That issue happened because you override the `GetHashCode` or `Equals` method. You can fix this issue by specifying a custom comparer in the option `DictionaryEqualityComparer` and using the `UnsafeMode = true`." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation());
				}

				throw new Exception("Oops! A different modification command will be set for the same root entity." + GarbeNia.ExceptionMessage.PleaseReportTheIssue29());
			}
		}

		binder.Entry = new EntityDataReader(binder.Keys.Count);
		var collector = new ColumnValueCollector<T>();
		collector.Binder = binder;

		// There is one column for each flattened property path of the entity type.
		foreach (var item in entityTypeZInfo.AllPathWithProperties)
		{
			collector.Binder.PropertiesByName.Add(item.Key, PublicExtensions.ToZInfo(item.Value));
		}

		// The dictionary is copied first because the loop adds to it, and adding to a Dictionary
		// while enumerating it throws.
		foreach (var item in collector.Binder.PropertiesByName.ToList())
		{
			var clrType = item.Value.ClrType;
			collector.Binder.Entry.Columns.Add(new ColumnInfo(item.Key, clrType));

			// A concurrency token gets a second column for the same property, placed right after
			// its own. For example, "Version" is followed by "ZZZPredicate_Version".
			if (item.Value.IsConcurrencyToken)
			{
				var customKey = "ZZZPredicate_" + item.Key;
				collector.Binder.PropertiesByName.Add(customKey, item.Value);
				collector.Binder.Entry.Columns.Add(new ColumnInfo(customKey, clrType));
			}
		}

		collector.LastIndex = -1;
		collector.CurrentKey = null;
		collector.Command = null;
		// RowFactory builds a row's column values through the collector, whose LastIndex of -1 and
		// null command mean nothing is loaded yet.
		collector.Binder.Entry.RowFactory = collector.BuildColumnValues;
		collector.Binder.Entry.ValueSetter = collector.Binder.BindParameterValue;
		collector.Binder.Entry.ValueGetter = collector.Binder.GetKey;
		collector.Binder.Operation.DataSource = collector.Binder.Entry;
	}

	/// <summary>True when the type (or a base other than object) declares its own Equals or GetHashCode.</summary>
	private static bool OverridesEquality(Type type)
	{
		// GetMethod with these exact signatures finds the public method on the type or a base. A
		// declaring type other than object means some class in the hierarchy overrides it; for
		// example, overriding only GetHashCode gives true.
		var equals = type.GetMethod("Equals", new[] { typeof(object) });
		var hash = type.GetMethod("GetHashCode", Type.EmptyTypes);
		return (equals != null && equals.DeclaringType != typeof(object)) || (hash != null && hash.DeclaringType != typeof(object));
	}

	public static void SetDestinationTableName(this BulkOperation bulkOperation, IEntityType entityType, DbContext db)
	{
		// A name already set is kept, and nothing below runs.
		if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
		{
			bool usesModificationCommands = bulkOperation.UsesModificationCommands;

			if (usesModificationCommands)
			{
				// The first command names the table. Schema "dbo" and table "Orders" give
				// "dbo.Orders"; an empty schema gives "Orders"; a null table name with no schema
				// gives "".
				var item = bulkOperation.ModificationCommands[0];
				bulkOperation.DestinationTableName = string.IsNullOrEmpty(item.Schema)
					? item.TableName ?? ""
					: item.Schema + "." + item.TableName;
			}

			if (IsSqliteProvider(db))
			{
				if (!usesModificationCommands)
				{
					DbConnection c = GetProviderDbConnection(db);
					// The match ignores case, so "Data Source=:MEMORY:" matches as well as "Data
					// Source=:memory:".
					if (c != null && c.ConnectionString is not null && c.ConnectionString.ToLowerInvariant().Contains("=:memory:"))
					{
						bulkOperation.DestinationTableName = GetFullTableName(entityType, true);
					}
				}
			}

			// This also covers a command that yielded "". The model's full table name, requested
			// with false, is the fallback.
			if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
			{
				bulkOperation.DestinationTableName = GetFullTableName(entityType, false);
			}
		}
	}

	/// <summary>One batch of entities as the entity data reader reads it: the context, the
	/// operation, the rows, and the state managers and generators the values come from.</summary>
	private sealed class BulkContext<T> where T : class
	{
		public DbContext Context;
		public BulkOperation<T> Operation;
		public BulkOperationActionType ActionType;
		public IEntityType EntityType;
		public EntityTypeZInfo EntityZInfo;
		public List<object> Values;
		public ValueGenerationManager ValueGenerators;

		/// <summary>The state manager the entries of the batch are created in.</summary>
		public StateManager StateManagerCache;

		/// <summary>The state manager of the original context, where tracked values are read.</summary>
		public StateManager StateTracker;

		/// <summary>
		/// ExecuteBulkOperation sets at most one of these first two flags, from the first resolver
		/// kind its chain matches. IsInitialized means tracked entries of the original context are
		/// read.
		/// </summary>
		public bool HasOwnedNavigation;
		public bool IsResolved;
		public bool IsInitialized;
		public ModelZInfo ModelInfo;
		public EntityDataReader PropertyReader;

		/// <summary>The entity type of a runtime type, for an entity of a derived type.</summary>
		internal IEntityType FindEntityType(Type clrType)
		{
			return Context.Model.FindEntityType(clrType);
		}

		/// <summary>The entity of a row.</summary>
		internal object GetEntity(int index)
		{
			return Values[index];
		}

		/// <summary>
		/// Follows a dotted name ("Address.City") down to the owned object that holds the last
		/// member, and points the name and entity at it. False when an owned object on the way is
		/// null, so there is nothing to set.
		/// </summary>
		internal bool ValidateOwnedPath(ref KeyedValueContext<T> keyed)
		{
			// A name without dots skips the loop and returns true with the name and entity
			// unchanged. For "Address.City", Address is read from the entity, and the result
			// points at that object with the name "City".
			var parts = keyed.Name.Split('.');
			var target = keyed.Entity;

			for (var i = 0; i < parts.Length - 1; i++)
			{
				target = PropertyReader.GetOrAddNamedValue(parts[i]).GetValue(target);
				if (target == null)
				{
					return false;
				}
			}

			keyed.Entity = target;
			keyed.Name = parts[parts.Length - 1];
			return true;
		}
	}

	/// <summary>The column name and the entity a value read back from the database is written to.</summary>
	private struct KeyedValueContext<T> where T : class
	{
		public string Name;
		public object Entity;
	}

	/// <summary>The predicates that tell which kinds of property values a batch reads.</summary>
	private sealed class KeyValueKindFilters<T> where T : class
	{
		/// <summary>
		/// One shared instance per T serves as the source of the method-group predicates passed to
		/// Any.
		/// </summary>
		public static readonly KeyValueKindFilters<T> Instance = new KeyValueKindFilters<T>();

		/// <summary>Values read from an entry whose owned navigations are loaded.</summary>
		internal bool IsOwnedEntryOrUpdateValues(KeyValuePair<string, BulkPropertyResolver> item) => item.Value.Result == ColumnKind2.OwnedEntryValue || item.Value.Result == ColumnKind2.UpdateValues;

		internal bool IsEntryValue(KeyValuePair<string, BulkPropertyResolver> item) => item.Value.Result == ColumnKind2.EntryValue;

		internal bool IsKeyValueOrIfHeaderInsert(KeyValuePair<string, BulkPropertyResolver> item) => item.Value.Result == ColumnKind2.KeyValue || item.Value.Result == ColumnKind2.IfHeaderInsert;

		/// <summary>Values read from the entries the original context tracks.</summary>
		internal bool IsReadFromTrackedEntries(KeyValuePair<string, BulkPropertyResolver> item) => item.Value.Result == ColumnKind2.ShadowResolved || item.Value.Result == ColumnKind2.PathValueIfKey || item.Value.Result == ColumnKind2.TrackedValueIfKey;
	}

	/// <summary>The selectors over the entity types of a modification command.</summary>
	private sealed class EntityTypeSelectors<T> where T : class
	{
		/// <summary>
		/// One shared instance per T holds these stateless selectors.
		/// </summary>
		public static readonly EntityTypeSelectors<T> Instance = new EntityTypeSelectors<T>();

		/// <summary>
		/// This yields the entity type of an update entry, to project a command's entries to their
		/// types.
		/// </summary>
		internal IEntityType GetEntityType(IUpdateEntry entry) => entry.EntityType;

		/// <summary>The type holds an owned type mapped to a JSON column.</summary>
		internal bool HasJsonMapping(IEntityType entityType) => entityType.IsMappedToJson() || entityType.GetNavigations().Any(x => x.TargetEntityType.IsMappedToJson());

		/// <summary>
		/// This is the same conversion as PublicExtensions.ToZInfo, in a form usable as a selector.
		/// </summary>
		internal EntityTypeZInfo ToZInfo(IEntityType entityType) => entityType.ToZInfo();
	}
}
