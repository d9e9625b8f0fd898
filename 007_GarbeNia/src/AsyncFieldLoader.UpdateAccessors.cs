/*
 * Compiles delegates that reach non-public Entity Framework update-pipeline types and members, so
 * other code can create, execute and validate update commands, propagate server-generated values
 * and accept changes without a reflection call each time. CompileUpdateAccessors resolves each
 * internal type by full name from one assembly, then for each member builds an expression tree
 * over object-typed parameters, casts them to the hidden type and compiles it into an instance
 * field. Most delegates are consumed in pairs or chains: a command yields its translator, the
 * translator yields its connection, timeout and workspace, and the connection yields its store
 * transaction. The delegates exist only after this method has run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
    /// <summary>
    /// Each block builds parameters, looks up one member, wraps it in a call, property or field
    /// expression and compiles the lambda. If a type or member name is not found, the lookup
    /// returns null and the following Expression or MakeGenericType call throws at once. A missing
    /// member therefore stops the whole method instead of leaving one delegate unset.
    /// </summary>
    public void CompileUpdateAccessors()
    {
        // Both Public and NonPublic are included so that internal and private members are found
        // whatever their accessibility.
        const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // The internal types are resolved from the assembly of the type returned for
        // objectContext. Assembly.GetType returns null, not an exception, for a name that is not
        // present in that assembly.
        var assembly = DbContextExtensions.GetRealType(objectContext).Assembly;

        var updateTranslatorType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator");
        var dynamicUpdateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.DynamicUpdateCommand");
        var typeHelpersType = assembly.GetType("System.Data.Entity.Core.Common.TypeHelpers");
        var propagatorResultType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.PropagatorResult");
        // PropagatorResult is not visible at compile time, so KeyValuePair<PropagatorResult,
        // object> and its List are closed at runtime. This list type is the cast target used by
        // Execute, ExecuteAsync, BackPropagateServerGen and the Add delegate, so one list instance
        // can pass through all four.
        var resultPairType = typeof(KeyValuePair<,>).MakeGenericType(propagatorResultType, typeof(object));
        var resultListType = typeof(List<>).MakeGenericType(resultPairType);
        var updateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateCommand");
        var interceptableCommandType = assembly.GetType("System.Data.Entity.Internal.InterceptableDbCommand");
        var edmHelperType = assembly.GetType("System.Data.Entity.Core.Metadata.Edm.Helper");
        var spatialHelpersType = assembly.GetType("System.Data.Entity.Spatial.SpatialHelpers");

        // Topological sort
        sortMethod = typeof(AsyncFieldLoader).GetMethod("TryBatchTopologicalSort", staticFlags).MakeGenericMethod(updateCommandType);

        // Interceptable command constructor
        {
            var commandParameter = Expression.Parameter(typeof(DbCommand));
            var contextParameter = Expression.Parameter(typeof(DbInterceptionContext));
            var dispatchersParameter = Expression.Parameter(typeof(DbDispatchers));
            // The exact three-parameter signature is matched, so only the constructor taking a
            // DbCommand, an interception context and dispatchers is used. getBaseCommand,
            // InterceptionContextOf and DbDispatchersOf read those same pieces back from a wrapped
            // command.
            var constructor = interceptableCommandType.GetConstructor(instanceFlags, null, new[] { typeof(DbCommand), typeof(DbInterceptionContext), typeof(DbDispatchers) }, null);
            InterceptCommand = Expression.Lambda<Func<DbCommand, DbInterceptionContext, DbDispatchers, DbCommand>>(
                Expression.New(constructor, commandParameter, contextParameter, dispatchersParameter),
                commandParameter, contextParameter, dispatchersParameter).Compile();
        }

        // UpdateTranslator.ValidateRowsAffected
        {
            // The translator and command arrive as object and are cast inside the lambda. Passing
            // an object of another type throws InvalidCastException when the delegate is called,
            // not when it is compiled.
            var translatorParameter = Expression.Parameter(typeof(object));
            var rowsAffectedParameter = Expression.Parameter(typeof(long));
            var commandParameter = Expression.Parameter(typeof(object));
            // GetMethod by name alone throws AmbiguousMatchException if the type has more than one
            // method of that name. This applies to every lookup here that passes no parameter
            // types.
            var method = updateTranslatorType.GetMethod("ValidateRowsAffected", instanceFlags);
            validateRowsAffected = Expression.Lambda<Action<object, long, object>>(
                Expression.Call(Expression.Convert(translatorParameter, updateTranslatorType), method, rowsAffectedParameter, Expression.Convert(commandParameter, updateCommandType)),
                translatorParameter, rowsAffectedParameter, commandParameter).Compile();
        }

        // UpdateCommand.Execute
        {
            // Execute is called with the identifier-value dictionary keyed by int and the
            // generated-values list, which is passed as object and cast to the runtime list type.
            // Its long result is returned unchanged.
            var commandParameter = Expression.Parameter(typeof(object));
            var identifierValuesParameter = Expression.Parameter(typeof(Dictionary<int, object>));
            var generatedValuesParameter = Expression.Parameter(typeof(object));
            var method = updateCommandType.GetMethod("Execute", instanceFlags);
            executeUpdateCommand = Expression.Lambda<Func<object, Dictionary<int, object>, object, long>>(
                Expression.Call(Expression.Convert(commandParameter, updateCommandType), method, identifierValuesParameter, Expression.Convert(generatedValuesParameter, resultListType)),
                commandParameter, identifierValuesParameter, generatedValuesParameter).Compile();
        }

        // DynamicUpdateCommand.CreateCommand
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var identifierValuesParameter = Expression.Parameter(typeof(Dictionary<int, object>));
            // CreateCommand is bound on DynamicUpdateCommand, not on its base type. Passing any
            // other UpdateCommand to createCommand fails the cast.
            var method = dynamicUpdateCommandType.GetMethod("CreateCommand", instanceFlags);
            createCommand = Expression.Lambda<Func<object, Dictionary<int, object>, DbCommand>>(
                Expression.Call(Expression.Convert(commandParameter, dynamicUpdateCommandType), method, identifierValuesParameter),
                commandParameter, identifierValuesParameter).Compile();
        }

        // UpdateCommand.Translator
        {
            var commandParameter = Expression.Parameter(typeof(object));
            // The translator comes back as object so it can be handed to the translator-based
            // delegates below without naming its type.
            var property = updateCommandType.GetProperty("Translator", instanceFlags);
            getTranslator = Expression.Lambda<Func<object, object>>(
                Expression.Property(Expression.Convert(commandParameter, updateCommandType), property),
                commandParameter).Compile();
        }

        // UpdateTranslator.Connection
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            // The connection is returned as EntityConnection, which getEntityTransaction then
            // takes as its input.
            var property = updateTranslatorType.GetProperty("Connection", instanceFlags);
            getConnection = Expression.Lambda<Func<object, EntityConnection>>(
                Expression.Property(Expression.Convert(translatorParameter, updateTranslatorType), property),
                translatorParameter).Compile();
        }

        // UpdateTranslator.CommandTimeout
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            // The result is nullable int, so an unset timeout arrives as null rather than as zero.
            var property = updateTranslatorType.GetProperty("CommandTimeout", instanceFlags);
            getTimeout = Expression.Lambda<Func<object, int?>>(
                Expression.Property(Expression.Convert(translatorParameter, updateTranslatorType), property),
                translatorParameter).Compile();
        }

        // DynamicUpdateCommand._modificationCommandTree
        {
            var commandParameter = Expression.Parameter(typeof(object));
            // This is a direct field read of a private field, so no property logic runs. The tree
            // it yields is the input that hasReader expects.
            var field = dynamicUpdateCommandType.GetField("_modificationCommandTree", instanceFlags);
            getCommandTree = Expression.Lambda<Func<object, DbModificationCommandTree>>(
                Expression.Field(Expression.Convert(commandParameter, dynamicUpdateCommandType), field),
                commandParameter).Compile();
        }

        // UpdateCommand.CurrentValues
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var property = updateCommandType.GetProperty("CurrentValues", instanceFlags);
            getUpdateCommandCurrentValues = Expression.Lambda<Func<object, object>>(
                Expression.Property(Expression.Convert(commandParameter, updateCommandType), property),
                commandParameter).Compile();
        }

        // EntityConnection.CurrentTransaction
        {
            var connectionParameter = Expression.Parameter(typeof(EntityConnection));
            // This and the next block form a chain from EntityConnection to EntityTransaction to
            // the underlying DbTransaction.
            var property = typeof(EntityConnection).GetProperty("CurrentTransaction", instanceFlags);
            getEntityTransaction = Expression.Lambda<Func<EntityConnection, EntityTransaction>>(
                Expression.Property(connectionParameter, property),
                connectionParameter).Compile();
        }

        // EntityTransaction.StoreTransaction
        {
            var transactionParameter = Expression.Parameter(typeof(EntityTransaction));
            var property = typeof(EntityTransaction).GetProperty("StoreTransaction", instanceFlags);
            getDbTransaction = Expression.Lambda<Func<EntityTransaction, DbTransaction>>(
                Expression.Property(transactionParameter, property),
                transactionParameter).Compile();
        }

        // DbModificationCommandTree.HasReader
        {
            var treeParameter = Expression.Parameter(typeof(DbModificationCommandTree));
            // HasReader is read through a compiled delegate, although the tree type here is named
            // directly.
            var property = typeof(DbModificationCommandTree).GetProperty("HasReader", instanceFlags);
            hasReader = Expression.Lambda<Func<DbModificationCommandTree, bool>>(
                Expression.Property(treeParameter, property),
                treeParameter).Compile();
        }

        // InterceptableDbCommand._command
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var field = interceptableCommandType.GetField("_command", instanceFlags);
            getBaseCommand = Expression.Lambda<Func<object, DbCommand>>(
                Expression.Field(Expression.Convert(commandParameter, interceptableCommandType), field),
                commandParameter).Compile();
        }

        // UpdateTranslator.MetadataWorkspace
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            var property = updateTranslatorType.GetProperty("MetadataWorkspace", instanceFlags);
            getMetadataWorkspace = Expression.Lambda<Func<object, MetadataWorkspace>>(
                Expression.Property(Expression.Convert(translatorParameter, updateTranslatorType), property),
                translatorParameter).Compile();
        }

        // TypeHelpers.GetAllStructuralMembers
        {
            var edmTypeParameter = Expression.Parameter(typeof(EdmType));
            // The parameter-type array selects the overload taking one EdmType. The result is
            // typed object because the returned member collection type is not named here.
            var method = typeHelpersType.GetMethod("GetAllStructuralMembers", staticFlags, null, new[] { typeof(EdmType) }, null);
            getAllStructuralMembers = Expression.Lambda<Func<EdmType, object>>(
                Expression.Call(method, edmTypeParameter),
                edmTypeParameter).Compile();
        }

        // Helper.IsSpatialType
        {
            var typeUsageParameter = Expression.Parameter(typeof(TypeUsage));
            // As above, the TypeUsage overload is chosen explicitly by its parameter types.
            var method = edmHelperType.GetMethod("IsSpatialType", staticFlags, null, new[] { typeof(TypeUsage) }, null);
            isSpatialType = Expression.Lambda<Func<TypeUsage, bool>>(
                Expression.Call(method, typeUsageParameter),
                typeUsageParameter).Compile();
        }

        // SpatialHelpers.GetSpatialValue
        {
            var workspaceParameter = Expression.Parameter(typeof(MetadataWorkspace));
            var readerParameter = Expression.Parameter(typeof(DbDataReader));
            var typeUsageParameter = Expression.Parameter(typeof(TypeUsage));
            var ordinalParameter = Expression.Parameter(typeof(int));
            // GetSpatialValue reads a spatial value from the reader at the given ordinal. The
            // workspace and type usage are passed through unchanged.
            var method = spatialHelpersType.GetMethod("GetSpatialValue", staticFlags);
            getSpatialValue = Expression.Lambda<Func<MetadataWorkspace, DbDataReader, TypeUsage, int, object>>(
                Expression.Call(method, workspaceParameter, readerParameter, typeUsageParameter, ordinalParameter),
                workspaceParameter, readerParameter, typeUsageParameter, ordinalParameter).Compile();
        }

        // SpatialHelpers.GetSpatialValueAsync
        {
            var workspaceParameter = Expression.Parameter(typeof(MetadataWorkspace));
            var readerParameter = Expression.Parameter(typeof(DbDataReader));
            var typeUsageParameter = Expression.Parameter(typeof(TypeUsage));
            var ordinalParameter = Expression.Parameter(typeof(int));
            var cancellationTokenParameter = Expression.Parameter(typeof(CancellationToken));
            // This is the asynchronous counterpart, with the same four arguments plus a
            // CancellationToken. It returns Task<object>, which the caller awaits.
            var method = spatialHelpersType.GetMethod("GetSpatialValueAsync", staticFlags);
            getSpatialValueAsync = Expression.Lambda<Func<MetadataWorkspace, DbDataReader, TypeUsage, int, CancellationToken, Task<object>>>(
                Expression.Call(method, workspaceParameter, readerParameter, typeUsageParameter, ordinalParameter, cancellationTokenParameter),
                workspaceParameter, readerParameter, typeUsageParameter, ordinalParameter, cancellationTokenParameter).Compile();
        }

        // PropagatorResult.StructuralType
        {
            var resultParameter = Expression.Parameter(typeof(object));
            var property = propagatorResultType.GetProperty("StructuralType", instanceFlags);
            // The result is typed as the public StructuralType, so callers can inspect its members
            // without the hidden result type.
            getStructuralType2 = Expression.Lambda<Func<object, StructuralType>>(
                Expression.Property(Expression.Convert(resultParameter, propagatorResultType), property),
                resultParameter).Compile();
        }

        // PropagatorResult.GetMemberValue
        {
            var resultParameter = Expression.Parameter(typeof(object));
            var ordinalParameter = Expression.Parameter(typeof(int));
            // The int overload is chosen explicitly. The ordinal is passed straight through to
            // GetMemberValue.
            var method = propagatorResultType.GetMethod("GetMemberValue", instanceFlags, null, new[] { typeof(int) }, null);
            getMemberValue = Expression.Lambda<Func<object, int, object>>(
                Expression.Call(Expression.Convert(resultParameter, propagatorResultType), method, ordinalParameter),
                resultParameter, ordinalParameter).Compile();
        }

        // List<KeyValuePair<PropagatorResult, object>>.Add
        {
            var listParameter = Expression.Parameter(typeof(object));
            var resultParameter = Expression.Parameter(typeof(object));
            var entityParameter = Expression.Parameter(typeof(object));
            var addMethod = resultListType.GetMethod("Add", instanceFlags);
            // KeyValuePair has a single constructor taking key and value, so index 0 selects it.
            // The result is cast to PropagatorResult for the key, while the entity needs no
            // conversion because the value type is object.
            var newPair = Expression.New(resultPairType.GetConstructors()[0], Expression.Convert(resultParameter, propagatorResultType), entityParameter);
            // The list is passed as object and cast to the runtime list type. Each call appends
            // one pair to the generated-values list later handed to Execute, ExecuteAsync or
            // FlushRows.
            addGeneratedValue = Expression.Lambda<Action<object, object, object>>(
                Expression.Call(Expression.Convert(listParameter, resultListType), addMethod, newPair),
                listParameter, resultParameter, entityParameter).Compile();
        }

        // PropagatorResult.Identifier
        {
            var resultParameter = Expression.Parameter(typeof(object));
            var property = propagatorResultType.GetProperty("Identifier", instanceFlags);
            // Identifier is returned as int, matching the int keys of the identifier-value
            // dictionary used by Execute and CreateCommand.
            getIdentifier = Expression.Lambda<Func<object, int>>(
                Expression.Property(Expression.Convert(resultParameter, propagatorResultType), property),
                resultParameter).Compile();
        }

        // PropagatorResult.NullIdentifier
        {
            // A null target in Expression.Field reads a static field. The delegate reads the
            // field's value on every call, and callers can compare identifiers against it.
            var field = propagatorResultType.GetField("NullIdentifier", staticFlags);
            getNullIdentifier = Expression.Lambda<Func<int>>(
                Expression.Field(null, field)).Compile();
        }

        // InterceptableDbCommand.InterceptionContext
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var property = interceptableCommandType.GetProperty("InterceptionContext", instanceFlags);
            // Together with DbDispatchersOf, this recovers the constructor arguments of a wrapped
            // command. With those arguments, InterceptCommand can wrap a different DbCommand in
            // the same way.
            InterceptionContextOf = Expression.Lambda<Func<object, DbInterceptionContext>>(
                Expression.Property(Expression.Convert(commandParameter, interceptableCommandType), property),
                commandParameter).Compile();
        }

        // InterceptableDbCommand._dispatchers
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var field = interceptableCommandType.GetField("_dispatchers", instanceFlags);
            // _dispatchers is a private field, so it is read directly as a field rather than
            // through a property.
            DbDispatchersOf = Expression.Lambda<Func<object, DbDispatchers>>(
                Expression.Field(Expression.Convert(commandParameter, interceptableCommandType), field),
                commandParameter).Compile();
        }

        // UpdateTranslator.BackPropagateServerGen
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            var generatedValuesParameter = Expression.Parameter(typeof(object));
            var method = updateTranslatorType.GetMethod("BackPropagateServerGen", instanceFlags);
            // FlushRows passes the generated-values list to BackPropagateServerGen after casting
            // it to the runtime list type. It returns nothing.
            FlushRows = Expression.Lambda<Action<object, object>>(
                Expression.Call(Expression.Convert(translatorParameter, updateTranslatorType), method, Expression.Convert(generatedValuesParameter, resultListType)),
                translatorParameter, generatedValuesParameter).Compile();
        }

        // UpdateTranslator.AcceptChanges
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            var method = updateTranslatorType.GetMethod("AcceptChanges", instanceFlags);
            // Returns the count from the translator's AcceptChanges; it runs per translator, while
            // acceptAllChanges below accepts every change in the whole context.
            GetAffectedCount = Expression.Lambda<Func<object, int>>(
                Expression.Call(Expression.Convert(translatorParameter, updateTranslatorType), method),
                translatorParameter).Compile();
        }

        // UpdateTranslator.DetermineStateEntriesFromSource
        {
            var translatorParameter = Expression.Parameter(typeof(object));
            var commandParameter = Expression.Parameter(typeof(object));
            var method = updateTranslatorType.GetMethod("DetermineStateEntriesFromSource", instanceFlags);
            // Both arguments arrive as object. The command is cast to UpdateCommand, and the
            // result is returned as object because its type is not named here.
            DetermineStateEntriesFromSource = Expression.Lambda<Func<object, object, object>>(
                Expression.Call(Expression.Convert(translatorParameter, updateTranslatorType), method, Expression.Convert(commandParameter, updateCommandType)),
                translatorParameter, commandParameter).Compile();
        }

        // ObjectContext.AcceptAllChanges
        {
            var contextParameter = Expression.Parameter(typeof(ObjectContext));
            var method = typeof(ObjectContext).GetMethod("AcceptAllChanges", instanceFlags);
            // AcceptAllChanges is called on the ObjectContext passed in, not on a translator, so
            // it covers the whole context.
            acceptAllChanges = Expression.Lambda<Action<ObjectContext>>(
                Expression.Call(contextParameter, method),
                contextParameter).Compile();
        }

        // UpdateCommand.ExecuteAsync
        {
            var commandParameter = Expression.Parameter(typeof(object));
            var identifierValuesParameter = Expression.Parameter(typeof(Dictionary<int, object>));
            var generatedValuesParameter = Expression.Parameter(typeof(object));
            var cancellationTokenParameter = Expression.Parameter(typeof(CancellationToken));
            // ExecuteAsync takes the same arguments as Execute plus a CancellationToken, with the
            // same casts. Its Task<long> is returned for the caller to await.
            var method = updateCommandType.GetMethod("ExecuteAsync", instanceFlags);
            executeAsync = Expression.Lambda<Func<object, Dictionary<int, object>, object, CancellationToken, Task<long>>>(
                Expression.Call(Expression.Convert(commandParameter, updateCommandType), method, identifierValuesParameter, Expression.Convert(generatedValuesParameter, resultListType), cancellationTokenParameter),
                commandParameter, identifierValuesParameter, generatedValuesParameter, cancellationTokenParameter).Compile();
        }
    }
}
