/*
 * Supplies the value of each column for a bulk operation's data reader one row at a time, and
 * stores values read back from the database onto the batch entities. ReadPropertyValue notices a
 * row change by comparing its own Position with the reader's position. On a change it resets the
 * per-row state and may create a state manager entry for the new entity. It then picks how to get
 * the value from the column's resolver kind, and finally may write the value back, record it in
 * ExtraValues and convert it for the provider. WritePropertyValue runs the same path in reverse:
 * it converts from the provider, then either records the value for dictionary keys or sets it on
 * the entity. PropertyContext carries one column's result, while row-level state such as
 * CurrentEntry, IsFirst and GeneratorCache stays on ContextState between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationExtensions2
{
	private sealed partial class ContextState<T0> where T0 : class
	{
		/// <summary>
		/// The batch whose Values, Operation, caches and contexts every read and write goes
		/// through.
		/// </summary>
		public BulkContext<T0> Batch;

		/// <summary>The row last read, -1 before the first.</summary>
		public int Position;

		/// <summary>
		/// The entity and entries of the row at Position. All three are cleared on each row change,
		/// and CurrentEntityEntry is built only when the batch has an owned navigation.
		/// </summary>
		public object CurrentEntity;
		public InternalEntityEntry CurrentEntry;
		public EntityEntry CurrentEntityEntry;

		/// <summary>The entry the original context tracks for the current entity, once looked up.</summary>
		public InternalEntityEntry ExistingEntry;

		/// <summary>A tracked value was missing for the current entity, so no more are looked up.</summary>
		public bool HasPendingChange;

		/// <summary>The current entry has been moved to Added.</summary>
		public bool IsFirst;

		/// <summary>The last row of the batch.</summary>
		public int LastIndex;

		/// <summary>No row has had a tracked value yet.</summary>
		public bool IsEnabled;

		/// <summary>
		/// Keyed by the property's hash code. It must be set before GetOrCreateGenerator is first
		/// called, because lookups go straight to it.
		/// </summary>
		public Dictionary<int, ValueGenerator> GeneratorCache;

		/// <summary>The row and entity a value read back was last written to.</summary>
		public int CachedIndex;
		/// <summary>
		/// Caching the entity means that a run of write-backs for the same row looks up
		/// Batch.Values only once.
		/// </summary>
		public object CachedItem;

		/// <summary>The value generator of a property, made once per property for the batch.</summary>
		internal ValueGenerator GetOrCreateGenerator(IEntityType entityType, PropertyZInfo property)
		{
			// The first call for a property selects a generator and stores it, and later calls for
			// the same hash code return the stored one.
			var key = property.GetHashCode();

			if (!GeneratorCache.TryGetValue(key, out var generator))
			{
				// The generator is selected through the bulk context's services for the inner EF
				// property and the entity type passed in, which may differ from the batch's own
				// type.
				generator = Batch.Context.GetService<IValueGeneratorSelector>().Select(property.InnerProperty, entityType);
				GeneratorCache.Add(key, generator);
			}

			return generator;
		}

		/// <summary>Shadow values come from the original context's tracked entries, so its state manager is needed.</summary>
		internal void InitializeShadowState()
		{
			// The state manager is fetched lazily, only the first time a shadow value is resolved,
			// and reused for the rest of the batch.
			if (Batch.StateTracker == null)
			{
				Batch.StateTracker = (StateManager)Batch.Operation.OriginalContext.GetService<IStateManager>();
			}
		}

		/// <summary>
		/// Returns the provider-ready value of column name for the reader's current row. It syncs
		/// the row state, computes the value by the resolver's ColumnKind2, then applies the
		/// WriteBack, DictionaryValue and SkipConversion flags in that order.
		/// </summary>
		internal object ReadPropertyValue(EntityDataReader reader, string name)
		{
			// Each call gets a fresh context, so per-column results never leak between columns,
			// while per-row state lives on this instance.
			PropertyContext<T0> context = new();
			context.Owner = this;
			if (Batch.Operation.EnableConcurrencyForBulkOperation)
			{
				if (
					Batch.ActionType == BulkOperationActionType.Delete
					|| Batch.ActionType == BulkOperationActionType.Update
					|| Batch.ActionType == BulkOperationActionType.Merge
				)
				{
					// When concurrency is enabled for delete, update or merge, the prefixed
					// predicate column is stripped so that it resolves to the same resolver as the
					// plain property.
					if (name.StartsWith("ZZZPredicate_"))
					{
						name = name.Replace("ZZZPredicate_", "");
					}
				}
			}
			// On the first call of a batch, LastIndex is the last usable row. It is the smaller of
			// Context.BatchSize and the row count, minus one; with Context.BatchSize at 100 and 40 rows, it is 39.
			if (
				Position == -1
				&& Batch.IsInitialized
			)
			{
				LastIndex = Math.Min(Batch.Operation.Context.BatchSize, Batch.Values.Count) - 1;
			}
			// The per-row setup runs only on the first column read of a row, however many columns
			// follow for that row.
			if (
				Position
				!= reader.Position
			)
			{// If we have changed from line, we want to clear to detect new entity
				if (
					Batch.Operation.PrototypeOnReaderMoveToCurrentPosition
					!= null
				)
				{
					// The callback gets a one-based row number, so reader position 0 is reported
					// as 1.
					Batch.Operation.PrototypeOnReaderMoveToCurrentPosition(
						Batch.EntityType,
						reader.Position + 1
					);
				}
				Position = reader.Position;
				CurrentEntity = Batch.Values[reader.Position];
				CurrentEntry = null;
				ExistingEntry = null;
				CurrentEntityEntry = null;
				IsFirst = false;
				HasPendingChange = false;
				if (
					Batch.HasOwnedNavigation
				)
				{
					// For TPT, the entity type comes from the runtime CLR type, so a derived
					// entity gets an entry of its own type and not the batch's base type.
					if (
						Batch.EntityZInfo.IsTPT
					)
					{
						CurrentEntry = Batch.StateManagerCache.GetOrCreateEntry(CurrentEntity, Batch.FindEntityType(CurrentEntity.GetType()));
					}
					else
					{
						CurrentEntry = Batch.StateManagerCache.GetOrCreateEntry(CurrentEntity, Batch.EntityType);
					}
					// Only this branch wraps the entry in an EntityEntry, which OwnedEntryValue
					// and UpdateValues later pass on.
					CurrentEntityEntry = new EntityEntry(CurrentEntry);
				}
				else if (
					Batch.IsResolved
				)
				{
					// Without owned navigations, a resolved batch still gets an internal entry but
					// no EntityEntry wrapper.
					if (
						Batch.EntityZInfo.IsTPT
					)
					{
						CurrentEntry = Batch.StateManagerCache.GetOrCreateEntry(CurrentEntity, Batch.FindEntityType(CurrentEntity.GetType()));
					}
					else
					{
						CurrentEntry = Batch.StateManagerCache.GetOrCreateEntry(CurrentEntity, Batch.EntityType);
					}
				}
			}
			context.Entity = CurrentEntity;
			context.Value = null;
			context.ShouldUpdate = false;
			context.HasValue = true;
			// The resolver's Result picks the strategy below, and its Flags drive the
			// post-processing after the switch.
			context.Config = Batch.Operation.PropertyResolvers[name];
			context.Property = context.Config.Property;
			ColumnKind2 kind = context.Config.Result;
			switch (kind)
			{
				case ColumnKind2.ClrValue:
					{
						context.Value = context.Property.GetClrValue(context.Entity);
						break;
					}
				case ColumnKind2.EntryValue:
				case ColumnKind2.OwnedEntryValue:
					{
						// The first entry-based column of a row moves the entry to Added once.
						// IsFirst then stops repeat state changes and makes KeyValue,
						// IfHeaderInsert and UpdateValues read from the entry.
						if (!IsFirst)
						{
							// SetEntityState is reached by reflection, and the argument array is
							// chosen by parameter count: 4 and 5 get padded arrays, 3 gets a short
							// one, and any other count gets three arguments.
							MethodInfo setEntityState = CurrentEntry.GetType().GetMethod("SetEntityState");
							int parameterCount = setEntityState.GetParameters().Length;
							if (parameterCount == 4)
							{
								setEntityState.Invoke(CurrentEntry, new object[] { EntityState.Added, false, false, null });
							}
							else if (parameterCount == 5)
							{
								setEntityState.Invoke(CurrentEntry, new object[] { EntityState.Added, false, false, null, null });
							}
							else if (parameterCount == 3)
							{
								setEntityState.Invoke(CurrentEntry, new object[] { EntityState.Added, false, null });
							}
							else
							{
								setEntityState.Invoke(CurrentEntry, new object[] { EntityState.Added, false, false });
							}
							IsFirst = true;
						}
						// Owned values are searched through the entity's reference entries, and a
						// failed search is treated as a null owned reference and throws.
						if (context.Config.Result == ColumnKind2.OwnedEntryValue)
						{
							List<ReferenceEntry> references = CurrentEntityEntry.References.ToList();
							if (!TryGetReferencedValue(Batch.Context, Batch.Operation, references, ref context.Value, name, Batch.EntityZInfo, Batch.EntityZInfo))
							{
								throw new Exception("Oops! An Owned reference cannot be null (not supported yet) when the owned is on the same table as the entity.");
							}
							break;
						}
						// The value is read through the entry's indexer, so shadow properties
						// without a CLR member can be read too.
						context.Value = ((InternalEntryBase)CurrentEntry)[context.Property.InnerProperty!];
						break;
					}
				case ColumnKind2.KeyValue:
					{
						// Setting ShouldUpdate first blocks write-back unless the generator branch
						// below clears it again.
						context.ShouldUpdate = true;
						if (IsFirst)
						{
							context.Value = ((InternalEntryBase)CurrentEntry)[context.Property.InnerProperty!];
							break;
						}
						(object, PropertyZInfo) keyValue = context.Property.GetPrincipalEntityAndKey(context.Entity);
						object key = null;
						// With no principal object, key stays null and the column gets null. For
						// example, a principal holding key 7 yields 7, and ShouldUpdate stays
						// true.
						if (keyValue.Item1 != null)
						{
							if (!keyValue.Item2.IsValueUnset(keyValue.Item1))
							{
								key = keyValue.Item2.GetClrValue(keyValue.Item1);
							}
							else if (!Batch.Operation.DisableValueGenerated)
							{
								if (keyValue.Item2.IsValueGenerated)
								{
									IEntityType entityType2 = Batch.FindEntityType(keyValue.Item1.GetType());
									if (entityType2 == null)
									{
										entityType2 = keyValue.Item2.DeclaringEntityType.InnerEntityType;
									}
									// A key is generated only when the unset principal key is
									// value-generated and HasValueConverter returns true for the
									// resolved type.
									if (keyValue.Item2.HasValueConverter(ref Batch.ValueGenerators, Batch.Operation, entityType2))
									{
										ValueGenerator valueGenerator = GetOrCreateGenerator(entityType2, keyValue.Item2);
										// The generator is given an entry for the principal
										// entity, not for the dependent of this row.
										InternalEntityEntry entry = Batch.StateManagerCache.GetOrCreateEntry(keyValue.Item1, entityType2);
										key = valueGenerator.Next(
											new EntityEntry(entry)
										);
										// Clearing ShouldUpdate lets the write-back step store the
										// generated key on the dependent entity when the column
										// has WriteBack.
										context.ShouldUpdate = false;
									}
								}
							}
							// If no key was found, a required key falls back to GetDefaultValue, using the
							// runtime entity type when it is known and DeclaringEntityType otherwise.
							if (key == null)
							{
								if (
									context.Property.IsRequierdSmallCheck
								)
								{
									IEntityType innerEntityType = Batch.FindEntityType(keyValue.Item1.GetType());
									EntityTypeZInfo entityTypeRelational = innerEntityType == null ? null : innerEntityType.ToZInfo();
									if (entityTypeRelational == null)
									{
										entityTypeRelational = keyValue.Item2.DeclaringEntityType;
									}
									key = keyValue.Item2.GetDefaultValue(entityTypeRelational);
								}
							}
						}
						context.Value = key;
						break;
					}
				case ColumnKind2.NavigationValue:
					{
						// A value the entity already holds wins and is marked ShouldUpdate, so it
						// is not written back onto itself.
						if (!context.Property.IsValueUnset(context.Entity))
						{
							context.Value = context.Property.GetClrValue(context.Entity);
							context.ShouldUpdate = true;
						}
						else
						{
							(object, PropertyZInfo) keyValue = context.Property.GetPrincipalEntityAndKey(context.Entity);
							// Otherwise the principal's set key is used. AssignDefaultValue fills
							// in only when that left Value null.
							if (keyValue.Item1 != null)
							{
								if (!keyValue.Item2.IsValueUnset(keyValue.Item1))
								{
									context.Value = keyValue.Item2.GetClrValue(keyValue.Item1);
								}
							}
							context.AssignDefaultValue();
						}
						// When InternalDisableSetUsedValueForForeignKey is set, ShouldUpdate is
						// forced, which blocks any write-back of the value.
						if (!Batch.Operation.InternalDisableSetUsedValueForForeignKey)
						{
							break;
						}
						context.ShouldUpdate = true;
						break;
					}
				case ColumnKind2.IfHeaderInsert:
					{
						// Once the entry is Added, a shadow property can only be read from the
						// entry, since it has no CLR member.
						if (IsFirst)
						{
							if (context.Property.IsShadowProperty)
							{
								context.Value = ((InternalEntryBase)CurrentEntry)[context.Property.InnerProperty!];
								break;
							}
						}
						object navigationValue = null;
						if (!context.Property.IsShadowProperty)
						{
							navigationValue = context.Property.GetPrincipalEntity(context.Entity);
						}
						// With no related object, or for a shadow property not yet read from the
						// entry, the value stays null and nothing is pushed.
						if (navigationValue == null)
						{
							break;
						}
						// Without ShouldOverwrite, a value already set on the related object is
						// used as is and is not pushed back.
						if (!Batch.Operation.SavingSelector.SelectorSet.ShouldOverwrite)
						{
							if (!context.Property.IsValueUnset(navigationValue))
							{
								context.Value = context.Property.GetClrValue(navigationValue);
								break;
							}
						}
						(object, PropertyZInfo) keyValue = context.Property.GetPrincipalEntityAndKey(context.Entity);
						if (keyValue.Item1 != null && !keyValue.Item2.IsValueUnset(keyValue.Item1))
						{
							context.Value = keyValue.Item2.GetClrValue(keyValue.Item1);
						}
						else if (keyValue.Item1 != null)
						{
							context.AssignDefaultValue();
						}
						// A null value stays null for nullable columns and when there is no
						// related object. Otherwise it gets a fallback value, unless ShouldOverwrite is set,
						// in which case this is treated as an error.
						if (context.Value == null)
						{
							if (context.Property.IsNullable)
							{
								break;
							}
							if (keyValue.Item1 == null)
							{
								break;
							}
							if (Batch.Operation.SavingSelector.SelectorSet.ShouldOverwrite)
							{
								throw new Exception(
									"ERROR_39: Oops! the error occured in the bulk operations." + ExceptionMessage.PleaseReportTheIssue39()
								);
							}
							context.Value = context.Property.GetDefaultValue(Batch.EntityZInfo);
							break;
						}
						// When InternalDisableSetUsedValueForForeignKey is set, the value is
						// returned but never pushed onto the related object.
						if (Batch.Operation.InternalDisableSetUsedValueForForeignKey)
						{
							break;
						}
						// When ShouldOverwrite is set, the value is pushed onto the navigation object only if
						// it differs from what that object already holds. Matching values are left
						// alone.
						if (Batch.Operation.SavingSelector.SelectorSet.ShouldOverwrite)
						{
							var foreignKeyValue = context.Property.GetClrValue(navigationValue);
							if (
								foreignKeyValue != null
								&& foreignKeyValue.Equals(context.Value)
							)
							{
								break;
							}
							context.Property.SetPrincipalKey(navigationValue, context.Value, name);
						}
						else
						{
							context.Property.SetPrincipalKey(navigationValue, context.Value, name);
						}
						break;
					}
				case ColumnKind2.Shadow:
					{
						// PrincipalEntities holds one value map per property, keyed by entity. An entity missing
						// from its map yields null.
						if (Batch.Operation.SavingSelector.PrincipalEntities[context.Property].ContainsKey(context.Entity))
						{
							context.Value = context.Property.PrincipalKeyProperty.GetClrValue(Batch.Operation.SavingSelector.PrincipalEntities[context.Property][context.Entity]);
							break;
						}
						context.Value = null;
						break;
					}
				case ColumnKind2.ShadowValue:
					{
						// ShouldUpdate is set only when the entity already holds the same value.
						// With the entity holding 5 and the principal key 7, ShouldUpdate stays
						// false and 7 is written back under WriteBack; with the entity holding 7,
						// nothing is written.
						if (Batch.Operation.SavingSelector.PrincipalEntities[context.Property].ContainsKey(context.Entity))
						{
							context.Value = context.Property.PrincipalKeyProperty.GetClrValue(Batch.Operation.SavingSelector.PrincipalEntities[context.Property][context.Entity]);
							if (Batch.Operation.InternalDisableSetUsedValueForForeignKey)
							{
								context.ShouldUpdate = true;
								break;
							}
							var v = context.Property.GetClrValue(context.Entity);
							if (
								context.Value != null
								&& v != null
								&& v.Equals(context.Value)
							)
							{
								context.ShouldUpdate = true;
							}
							break;
						}
						// With no recorded principal, the entity's own set value is used;
						// otherwise the default fallback applies.
						if (!context.Property.IsValueUnset(context.Entity))
						{
							context.Value = context.Property.GetClrValue(context.Entity);
							context.ShouldUpdate = true;
							break;
						}
						context.AssignDefaultValue();
						break;
					}
				case ColumnKind2.SelectedValue:
					{
						// The value, if any, comes from the selector, and ShouldUpdate stays
						// false, so a loaded value can be written back.
						context.TryLoadSelectedValue();
						break;
					}
				case ColumnKind2.SelectedValueOrClr:
					{
						// The pattern is the same as in ShadowValue: a CLR fallback never writes
						// back, and a loaded value writes back only when it differs from what the
						// entity holds.
						bool loaded = context.TryLoadSelectedValue();
						bool applied = false;
						if (!loaded)
						{
							applied = true;
							context.ApplyClrValue();
						}
						if (Batch.Operation.InternalDisableSetUsedValueForForeignKey || applied)
						{
							context.ShouldUpdate = true;
							break;
						}
						var v = context.Property.GetClrValue(context.Entity);
						if (
							context.Value != null
							&& v != null
							&& v.Equals(context.Value)
						)
						{
							context.ShouldUpdate = true;
						}
						break;
					}
				case ColumnKind2.UpdateValues:
					{
						// After the entry became Added, the value comes from the entry and not
						// from a new generation.
						if (IsFirst)
						{
							context.Value = ((InternalEntryBase)CurrentEntry)[context.Property.InnerProperty!];
						}
						else
						{
							// The generator is used only for properties without a set value (IsValueUnset).
							// A value the entity already holds is kept and not written back.
							ValueGenerator valueGenerator = GetOrCreateGenerator(Batch.EntityType, context.Property);
							if (context.Property.IsValueUnset(context.Entity))
							{
								// The generated value leaves ShouldUpdate false, so WriteBack
								// stores it on the entity.
								object value = valueGenerator.Next(
									CurrentEntityEntry
								);
								context.Value = value;
							}
							else
							{
								context.Value = context.Property.GetClrValue(context.Entity);
								context.ShouldUpdate = true;
							}
						}
						break;
					}
				case ColumnKind2.ShadowDate:
					{
						// The value is always the default for the batch's entity type, whatever
						// the entity holds.
						context.Value = context.Property.GetDefaultValue(Batch.EntityZInfo);
						break;
					}
				case ColumnKind2.AppliedClrValue:
					{
						context.ApplyClrValue();
						break;
					}
				case ColumnKind2.IsNull:
					{
						context.Value = null;
						break;
					}
				case ColumnKind2.PropertyValue:
				case ColumnKind2.CustomValue:
					{
						// These kinds read through the batch's named accessor instead of the
						// PropertyZInfo getter.
						PropertyAccessor accessor = Batch.PropertyReader.GetOrAddNamedValue(name);
						context.Value = accessor.GetValue(context.Entity);
						break;
					}
				case ColumnKind2.PathValueIfKey:
					{
						if (context.TryLoadPathValue())
						{
							break;
						}
						// When no path value loads, only key properties fall back to a shadow
						// value. Other properties leave Value null.
						if (!context.Property.IsKey)
						{
							break;
						}
						// ResolveShadowValue depends on the original context's state manager, so
						// that manager must be fetched first.
						InitializeShadowState();
						context.Value = context.ResolveShadowValue(context.Entity);
						break;
					}
				case ColumnKind2.PathValueOrClr:
					{
						// The pattern is the same as in SelectedValueOrClr, but with path values.
						bool loaded = context.TryLoadPathValue();
						if (!loaded)
						{
							context.ApplyClrValue();
						}
						if (Batch.Operation.InternalDisableSetUsedValueForForeignKey || !loaded)
						{
							context.ShouldUpdate = true;
							break;
						}
						var v = context.Property.GetClrValue(context.Entity);
						if (
							context.Value != null
							&& v != null
							&& v.Equals(context.Value)
						)
						{
							context.ShouldUpdate = true;
						}
						break;
					}
				case ColumnKind2.TrackedValueIfKey:
					{
						// When a tracked value exists it is kept. Otherwise only keys resolve a
						// shadow value, after the state manager is fetched.
						if (context.HasTrackedValue())
						{
							break;
						}
						if (!context.Property.IsKey)
						{
							break;
						}
						InitializeShadowState();
						context.Value = context.ResolveShadowValue(context.Entity);
						break;
					}
				case ColumnKind2.TrackedValueOrClr:
					{
						// A value found in tracking writes back only if it differs from the
						// entity's own value, and a CLR fallback never writes back.
						bool tracked = context.HasTrackedValue();
						if (!tracked)
						{
							context.ApplyClrValue();
						}
						if (Batch.Operation.InternalDisableSetUsedValueForForeignKey || !tracked)
						{
							context.ShouldUpdate = true;
							break;
						}
						var v = context.Property.GetClrValue(context.Entity);
						if (
							context.Value != null
							&& v != null
							&& v.Equals(context.Value)
						)
						{
							context.ShouldUpdate = true;
						}
						break;
					}
				case ColumnKind2.None:
					{
						break;
					}
				case ColumnKind2.ShadowResolved:
					{
						// This kind resolves the shadow value without calling
						// InitializeShadowState first.
						context.Value = context.ResolveShadowValue(context.Entity);
						break;
					}
				case ColumnKind2.OwnedFullProperty:
					{
						EntityTypeZInfo owned = context.Property.OwnedEntityType.ToZInfo();
						// First throws when no navigation of the owner's type matches this
						// property.
						NavigationZInfo currentProperty = context.Property.Ownership.PrincipalEntityType.ToZInfo().Navigations.Value.Where(context.MatchesProperty).First();
						// IsCollection chooses whether GetTargetEntities or GetTargetEntity supplies the owned data, and with it the
						// last argument passed to ToJsonNode. A null node gives a null column
						// value.
						if (currentProperty.IsCollection)
						{
							JsonNode jsonNode = EntityJsonBuilder.ToJsonNode(
								currentProperty.GetTargetEntities(context.Entity),
								owned,
								null,
								true
							);
							context.Value = jsonNode == null ? null : jsonNode.ToJsonString();
						}
						else
						{
							JsonNode jsonNode = EntityJsonBuilder.ToJsonNode(
								currentProperty.GetTargetEntity(context.Entity),
								owned,
								null,
								false
							);
							context.Value = jsonNode == null ? null : jsonNode.ToJsonString();
						}
						break;
					}
			}
			// A value is written back only when the column has WriteBack, ShouldUpdate stayed
			// false and the property has a CLR member. An external entity type writes through the
			// named accessor instead.
			if ((context.Config.Flags & ColumnFlags.WriteBack) == ColumnFlags.WriteBack)
			{
				if (!context.ShouldUpdate)
				{
					if (!context.Property.IsShadowProperty)
					{
						if (
							!Batch.Operation.UseExternalEntityType
						)
						{
							context.Config.Property.SetValue(
									Batch.PropertyReader,
									context.Entity,
									context.Value,
									name
							);
						}
						else
						{
							Batch.PropertyReader.GetOrAddNamedValue(name).SetValue(
								context.Entity,
								context.Value
							);
						}
					}
				}
			}
			// The value is recorded under the entity's hash combined with the property's hash.
			// When DictionaryEqualityComparer is set, it hashes the entity, so equal keys from
			// different instances match.
			if (
				((context.Config.Flags & ColumnFlags.DictionaryValue) == ColumnFlags.DictionaryValue)
				&& context.HasValue
			)
			{
				int keyHashCode = 0;
				if (Batch.Operation.DictionaryEqualityComparer == null)
				{
					keyHashCode = context.Entity.GetHashCode();
				}
				else
				{
					keyHashCode =
						Batch.Operation.DictionaryEqualityComparer.GetHashCode(
							context.Entity
						);
				}
				Batch.Operation.SavingSelector.SelectorSet.ExtraValues.Add(
					HashCodeCombiner.Combine2(
						keyHashCode,
						context.Property.GetHashCode()
					),
					context.Value
				);
			}
			// Conversion to the provider type is skipped for the in-memory provider and for
			// SkipConversion columns, so write-back and ExtraValues above always see the model
			// value.
			if (!Batch.Operation.IsEFCoreInMemory)
			{
				if ((context.Config.Flags & ColumnFlags.SkipConversion) != ColumnFlags.SkipConversion)
				{
					context.Value = context.Property.ConvertValueToProvider(
						Batch.Context,
						Batch.Operation,
						context.Value
					);
				}
			}
			return context.Value;
		}

		/// <summary>
		/// Stores a value read back from the database for row index and column name. Depending on
		/// the resolver flags, it goes to ExtraValues or onto the entity.
		/// </summary>
		internal void WritePropertyValue(int index, string name, object value)
		{
			KeyedValueContext<T0>
			keyed = default;
			keyed.Name = name;
			if (Batch.Operation.EnableConcurrencyForBulkOperation)
			{
				if (
					Batch.ActionType == BulkOperationActionType.Delete
					|| Batch.ActionType == BulkOperationActionType.Update
					|| Batch.ActionType == BulkOperationActionType.Merge
				)
				{
					if (keyed.Name.StartsWith("ZZZPredicate_"))
					{
						keyed.Name = keyed.Name.Replace("ZZZPredicate_", "");
					}
				}
			}
			// Consecutive columns of the same row reuse CachedItem instead of indexing Values
			// again.
			if (CachedIndex != index)
			{
				CachedIndex = index;
				CachedItem = Batch.Values[index];
			}
			keyed.Entity = CachedItem;
			BulkPropertyResolver resolver = Batch.Operation.PropertyResolvers[keyed.Name];
			// Provider conversion runs before any other step, so dictionary entries and entity
			// properties both get the model value.
			if ((resolver.Flags & ColumnFlags.SkipConversion) != ColumnFlags.SkipConversion)
			{
				value = resolver.Property.ConvertValueFromProvider(
					Batch.Context,
					Batch.Operation,
					value
				);
			}
			// DictionaryKey values use the same key scheme as DictionaryValue in ReadPropertyValue
			// and are never set on the entity, hence the early return.
			if ((
				resolver.Flags
				& ColumnFlags.DictionaryKey) == ColumnFlags.DictionaryKey)
			{
				int keyHashCode = 0;
				if (Batch.Operation.DictionaryEqualityComparer == null)
				{
					keyHashCode = keyed.Entity.GetHashCode();
				}
				else
				{
					keyHashCode =
						Batch.Operation.DictionaryEqualityComparer.GetHashCode(
							keyed.Entity
						);
				}
				Batch.Operation.SavingSelector.SelectorSet.ExtraValues.Add(
					HashCodeCombiner.Combine2(
						keyHashCode,
						resolver.Property.GetHashCode()
					),
					value
				);
				return;
			}
			// This is the usual path through PropertyZInfo.SetValue. The return below keeps it
			// from falling through to the accessor path.
			if (
				!Batch.Operation.UseExternalEntityType
				&& (resolver.Flags & ColumnFlags.SkipConversion) != ColumnFlags.SkipConversion
			)
			{
				// For properties flagged IsOnOwnedType or IsNestedOwned, the value is set only if ValidateOwnedPath
				// accepts the path. That check can rewrite the name and target inside keyed.
				if (
					(!resolver.Property.IsOnOwnedType && !resolver.Property.IsNestedOwned)
					|| Batch.ValidateOwnedPath(ref keyed)
				)
				{
					resolver.Property.SetValue(
						Batch.PropertyReader,
						keyed.Entity,
						value,
						keyed.Name
					);
				}
				return;
			}
			// External entity types and SkipConversion columns go through the named accessor, and
			// a dotted name must first pass ValidateOwnedPath.
			if (
				keyed.Name.Contains(".")
			)
			{
				if (
					Batch.ValidateOwnedPath(ref keyed)
				)
				{
					Batch.PropertyReader.GetOrAddNamedValue(keyed.Name).SetValue(
						keyed.Entity,
						value
					);
				}
			}
			else
			{
				Batch.PropertyReader.GetOrAddNamedValue(keyed.Name).SetValue(
					keyed.Entity,
					value
				);
			}
		}
	}

	private sealed partial class PropertyContext<T> where T : class
	{
		/// <summary>
		/// Value is the column result, and a true ShouldUpdate keeps it from being written back to
		/// the entity. HasValue gates recording into ExtraValues.
		/// </summary>
		public object Value;
		public bool ShouldUpdate;
		public PropertyZInfo Property;
		public object Entity;
		public BulkPropertyResolver Config;
		public bool HasValue;
		public ContextState<T> Owner;
		public PropertyContext()
		{
		}

		/// <summary>
		/// Leaves an existing value unchanged. A null value marks the column as not to be written
		/// back, and a required property gets its fallback value from GetDefaultValue.
		/// </summary>
		internal void AssignDefaultValue()
		{
			if (Value != null)
			{
				return;
			}
			ShouldUpdate = true;
			if (
				Property.IsRequierdSmallCheck
			)
			{
				// The fallback uses the batch's EntityZInfo even when the entity's runtime type
				// differs.
				Value = Property.GetDefaultValue(Owner.Batch.EntityZInfo);
			}
		}
	}
}
