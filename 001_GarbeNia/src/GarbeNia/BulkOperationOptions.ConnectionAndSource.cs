/*
 * Holds connection, destination, graph and mapping settings for a bulk operation. Each public
 * setter does two things: it stores the value in a backing member, and it appends a lambda to the
 * shared Callbacks list that assigns the same value to the same-named property of a BulkOperation.
 * Lambdas are appended in the order the setters run, and every assignment appends one more, so
 * setting a property twice queues two lambdas. Internal members such as the key and column sets
 * only swap a backing field and queue nothing, so they affect this options object alone.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Metadata;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The getter reports false whenever IsReadOnly is true, even if true was stored. For
        /// example, with the stored value true and IsReadOnly true, the getter returns false. The
        /// queued lambda forwards the raw stored value, so the BulkOperation still receives true
        /// regardless of IsReadOnly.
        /// </summary>
        public bool EnableConcurrencyForBulkOperation
        {
            get => EnableConcurrencyForBulkOperationValue && !IsReadOnly;
            set
            {
                EnableConcurrencyForBulkOperationValue = value;
                // Each lambda captures this call's value, so a later assignment does not change
                // what an earlier queued lambda assigns.
                Callbacks.Add(bulk => bulk.EnableConcurrencyForBulkOperation = value);
            }
        }

        /// <summary>
        /// Virtual, so an override that replaces this setter also decides whether the value is
        /// stored in _connection and whether a callback is queued.
        /// </summary>
        public virtual DbConnection Connection
        {
            get => _connection;
            set
            {
                _connection = value;
                Callbacks.Add(bulk => bulk.Connection = value);
            }
        }

        public string ConnectionName
        {
            get => ConnectionNameValue;
            set
            {
                ConnectionNameValue = value;
                Callbacks.Add(bulk => bulk.ConnectionName = value);
            }
        }

        public string ConnectionString
        {
            get => ConnectionStringValue;
            set
            {
                ConnectionStringValue = value;
                Callbacks.Add(bulk => bulk.ConnectionString = value);
            }
        }

        public Func<DbConnection> ConnectionFactory
        {
            get => ConnectionFactoryValue;
            set
            {
                ConnectionFactoryValue = value;
                Callbacks.Add(bulk => bulk.ConnectionFactory = value);
            }
        }

        public CustomProvider CustomProvider
        {
            // A null stored value falls back to BulkOperationManager.CustomProvider, which is read
            // at every get. Assigning null therefore makes reads return the manager's provider,
            // while the queued lambda still passes null on to the BulkOperation.
            get => CustomProviderValue ?? BulkOperationManager.CustomProvider;
            set
            {
                CustomProviderValue = value;
                Callbacks.Add(bulk => bulk.CustomProvider = value);
            }
        }

        /// <summary>
        /// The value is kept in DataSourceValue, so whatever object is given here is held
        /// alongside the resources this disposable options object owns.
        /// </summary>
        public object DataSource
        {
            get => DataSourceValue;
            set
            {
                DataSourceValue = value;
                Callbacks.Add(bulk => bulk.DataSource = value);
            }
        }

        public bool Debug1
        {
            get => Debug1Value;
            set
            {
                Debug1Value = value;
                Callbacks.Add(bulk => bulk.Debug1 = value);
            }
        }

        /// <summary>
        /// Table and schema names are kept and forwarded as two separate values; nothing here joins
        /// or escapes them.
        /// </summary>
        public string DestinationTableName
        {
            get => DestinationTableNameValue;
            set
            {
                DestinationTableNameValue = value;
                Callbacks.Add(bulk => bulk.DestinationTableName = value);
            }
        }

        public string DestinationSchemaName
        {
            get => DestinationSchemaNameValue;
            set
            {
                DestinationSchemaNameValue = value;
                Callbacks.Add(bulk => bulk.DestinationSchemaName = value);
            }
        }

        public bool DisableDotCheckForEscapeTableName
        {
            get => DisableDotCheckForEscapeTableNameValue;
            set
            {
                DisableDotCheckForEscapeTableNameValue = value;
                Callbacks.Add(bulk => bulk.DisableDotCheckForEscapeTableName = value);
            }
        }

        public bool LoadLazyNavigations
        {
            get => LoadLazyNavigationsValue;
            set
            {
                LoadLazyNavigationsValue = value;
                Callbacks.Add(bulk => bulk.LoadLazyNavigations = value);
            }
        }

        public bool UseLegacyBatchOperation
        {
            get => UseLegacyBatchOperationValue;
            set
            {
                UseLegacyBatchOperationValue = value;
                Callbacks.Add(bulk => bulk.UseLegacyBatchOperation = value);
            }
        }

        public bool IncludeGraph
        {
            get => IncludeGraphValue;
            set
            {
                IncludeGraphValue = value;
                Callbacks.Add(bulk => bulk.IncludeGraph = value);
            }
        }

        /// <summary>
        /// The delegate is only stored and handed on by the queued lambda; nothing here invokes it.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get => IncludeGraphOperationBuilderValue;
            set
            {
                IncludeGraphOperationBuilderValue = value;
                Callbacks.Add(bulk => bulk.IncludeGraphOperationBuilder = value);
            }
        }

        public bool LegacyIncludeGraph
        {
            get => LegacyIncludeGraphValue;
            set
            {
                LegacyIncludeGraphValue = value;
                Callbacks.Add(bulk => bulk.LegacyIncludeGraph = value);
            }
        }

        /// <summary>
        /// The setter swaps the whole dictionary reference, null included, without copying entries.
        /// </summary>
        internal Dictionary<string, BulkPropertyResolver> MappingsByName
        {
            get => mappingsByName;
            set => mappingsByName = value;
        }

        /// <summary>
        /// Shares entityTypeCallback with PrototypeOnReaderMoveToCurrentPosition. Assigning through
        /// this internal setter changes what that public getter returns without queuing a callback.
        /// </summary>
        internal Action<IEntityType, int> ReaderMoveCallback
        {
            get => entityTypeCallback;
            set => entityTypeCallback = value;
        }

        public Action<IEntityType, int> PrototypeOnReaderMoveToCurrentPosition
        {
            get => ReaderMoveCallback;
            set
            {
                // This writes the field directly rather than going through ReaderMoveCallback;
                // both paths end in the same field, and only this public setter queues a callback.
                entityTypeCallback = value;
                Callbacks.Add(bulk => bulk.PrototypeOnReaderMoveToCurrentPosition = value);
            }
        }

        /// <summary>
        /// StringMappings is backed by columnNameMap; callers that mutate the returned dictionary
        /// change this object's map in place.
        /// </summary>
        internal Dictionary<string, string> StringMappings
        {
            get => columnNameMap;
            set => columnNameMap = value;
        }

        /// <summary>
        /// The stored flag is whatever this setter received.
        /// </summary>
        public bool AutoMapOutputDirection
        {
            get => AutoMapOutputDirectionValue;
            set
            {
                AutoMapOutputDirectionValue = value;
                Callbacks.Add(bulk => bulk.AutoMapOutputDirection = value);
            }
        }

        public bool DisableColumnPrimaryKeyAutoInput
        {
            get => DisableColumnPrimaryKeyAutoInputValue;
            set
            {
                DisableColumnPrimaryKeyAutoInputValue = value;
                Callbacks.Add(bulk => bulk.DisableColumnPrimaryKeyAutoInput = value);
            }
        }

        public bool DisableGetShadowValueFromTracking
        {
            get => DisableGetShadowValueFromTrackingValue;
            set
            {
                DisableGetShadowValueFromTrackingValue = value;
                Callbacks.Add(bulk => bulk.DisableGetShadowValueFromTracking = value);
            }
        }

        /// <summary>
        /// The key sets are exposed by reference: adding to the returned HashSet mutates this
        /// object's set, while assigning replaces it outright.
        /// </summary>
        internal HashSet<PropertyAccessor> PrimaryKeys
        {
            get => primaryKeys;
            set => primaryKeys = value;
        }

        internal HashSet<PropertyAccessor> ForeignKeys
        {
            get => foreignKeys;
            set => foreignKeys = value;
        }

        internal HashSet<PropertyAccessor> AlternateKeys
        {
            get => alternateKeys;
            set => alternateKeys = value;
        }

        internal HashSet<string> ColumnNames
        {
            get => columnNames;
            set => columnNames = value;
        }

        /// <summary>
        /// IgnoredColumns is backed by excludedColumns and OutputColumns by includedColumns; keep
        /// these pairings intact when renaming either side.
        /// </summary>
        internal HashSet<string> IgnoredColumns
        {
            get => excludedColumns;
            set => excludedColumns = value;
        }

        internal HashSet<string> OutputColumns
        {
            get => includedColumns;
            set => includedColumns = value;
        }
    }
}
