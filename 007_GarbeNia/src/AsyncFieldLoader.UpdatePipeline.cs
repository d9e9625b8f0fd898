/*
 * Compiles a set of delegates that reach into Entity Framework's internal save pipeline through
 * expression trees, so each internal member can be called directly without per-call reflection.
 * The internal types are looked up by name in the assembly that defines the real type of the
 * shared objectContext field. Because those types cannot be named at compile time, most delegates
 * take and return object, or a public base type, and cast inside the compiled body. Together the
 * delegates cover the stages of a save: reaching the state manager and adapter, attaching the
 * connection, building a translator, pulling and validating entries, producing, ordering and
 * executing commands, back-propagating generated values and accepting changes. This method assigns
 * every one of these delegates, so it must run before any of them is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
    /// <summary>
    /// Builds the compiled accessors used to drive the internal update pipeline.
    /// </summary>
    public void CompileUpdatePipeline()
    {
        // NonPublic is included because nearly every target here is an internal or private member;
        // without it the GetField, GetProperty and GetMethod lookups below would find nothing.
        const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Resolving from the context's real type keeps every internal type below in the same
        // assembly as the running context; GetType returns null for a name that assembly lacks,
        // and the member lookups that follow would then fail.
        Assembly assembly = DbContextExtensions.GetRealType(objectContext).Assembly;

        // Internal types
        Type objectContextType = assembly.GetType("System.Data.Entity.Core.Objects.ObjectContext");
        // The Connection property is bound through the IEntityAdapter interface, while translator
        // construction and the AcceptChangesDuringUpdate flag bind to the concrete EntityAdapter,
        // so the adapter object passed to those delegates must be the concrete class.
        Type entityAdapterInterface = assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter");
        Type entityAdapterType = assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.EntityAdapter");
        Type updateTranslatorType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator");
        Type entityEntryType = assembly.GetType("System.Data.Entity.Core.Objects.EntityEntry");
        Type dynamicCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.DynamicUpdateCommand");

        Type typeHelpersType = assembly.GetType("System.Data.Entity.Core.Common.TypeHelpers");
        Type propagatorResultType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.PropagatorResult");
        Type unmodifiedValueType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.PropagatorResult+UnmodifiedStructuralValue");
        // KeyValuePair<PropagatorResult, object>, and below a List of it, is the exact shape of
        // the generated-values list that Execute fills and BackPropagateServerGen reads.
        Type resultPairType = typeof(KeyValuePair<,>).MakeGenericType(propagatorResultType, typeof(object));
        Type resultListType = typeof(List<>).MakeGenericType(resultPairType);
        Type constraintValidatorType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator+RelationshipConstraintValidator");

        Type keyManagerType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.KeyManager");
        Type commandOrdererType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateCommandOrderer");
        Type updateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateCommand");
        // The open Graph`1 is closed over UpdateCommand so that its private fields can be read by
        // the three graph accessors further down.
        Type graphType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.Graph`1").MakeGenericType(updateCommandType);
        // Kept in a field, and also used below to bind the Execute overload of the function
        // command type.
        cachedType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.FunctionUpdateCommand");
        // IEnumerable<UpdateCommand> is the typed sequence needed for Concat, the orderer
        // constructor and DependencyOrderingError.
        Type updateCommandsType = typeof(IEnumerable<>).MakeGenericType(updateCommandType);

        Type enumerableType = typeof(Enumerable);

        // ObjectContext
        var stateManagerContext = Expression.Parameter(typeof(IObjectContextAdapter));
        // The incoming adapter is cast to ObjectContext inside the compiled body, so the argument
        // must actually be an ObjectContext; any other IObjectContextAdapter fails the cast when
        // the delegate runs.
        getStateManager = Expression.Lambda<Func<IObjectContextAdapter, ObjectStateManager>>(
            Expression.Field(Expression.Convert(stateManagerContext, objectContextType), objectContextType.GetField("_objectStateManager", instanceFlags)),
            stateManagerContext).Compile();

        var adapterContext = Expression.Parameter(typeof(IObjectContextAdapter));
        // Returned as object because the field's type is internal; this value is what the adapter
        // delegates below expect as their object argument.
        getEntityAdapter = Expression.Lambda<Func<IObjectContextAdapter, object>>(
            Expression.Field(Expression.Convert(adapterContext, objectContextType), objectContextType.GetField("_adapter", instanceFlags)),
            adapterContext).Compile();

        // Entity adapter
        var connectAdapter = Expression.Parameter(typeof(object));
        var connectConnection = Expression.Parameter(typeof(EntityConnection));
        // The adapter must carry the connection before commands run; this assigns it directly on
        // the adapter object read through getEntityAdapter.
        connectEntityConnection = Expression.Lambda<Action<object, EntityConnection>>(
            Expression.Assign(Expression.Property(Expression.Convert(connectAdapter, entityAdapterInterface), entityAdapterInterface.GetProperty("Connection")), connectConnection),
            connectAdapter, connectConnection).Compile();

        var translatorAdapter = Expression.Parameter(typeof(object));
        // Calls the UpdateTranslator constructor that takes an EntityAdapter; the translator comes
        // back as object and is the first argument to every translator delegate below.
        createUpdateTranslator = Expression.Lambda<Func<object, object>>(
            Expression.New(updateTranslatorType.GetConstructor(new[] { entityAdapterType }), Expression.Convert(translatorAdapter, entityAdapterType)),
            translatorAdapter).Compile();

        // State manager and entries
        var detectStateManager = Expression.Parameter(typeof(ObjectStateManager));
        // DetectChanges is reached with NonPublic included, so the compiled call goes straight to
        // the state manager's own method.
        changeDetector = Expression.Lambda<Action<ObjectStateManager>>(
            Expression.Call(detectStateManager, typeof(ObjectStateManager).GetMethod("DetectChanges", instanceFlags)),
            detectStateManager).Compile();

        var entryParameter = Expression.Parameter(typeof(object));
        // This returns the entry's modified-field record, not the entity.
        getModifiedFields = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(entryParameter, entityEntryType), entityEntryType.GetField("_modifiedFields", instanceFlags)),
            entryParameter).Compile();

        // Dynamic update command
        var tableCommand = Expression.Parameter(typeof(object));
        // Table gives the EntitySet a dynamic command targets; the argument must be a
        // DynamicUpdateCommand, which also holds for every delegate in this group.
        getEntitySet = Expression.Lambda<Func<object, EntitySet>>(
            Expression.Property(Expression.Convert(tableCommand, dynamicCommandType), dynamicCommandType.GetProperty("Table", instanceFlags)),
            tableCommand).Compile();

        var operatorCommand = Expression.Parameter(typeof(object));
        // The internal enum Operator is converted numerically to byte, so callers can compare raw
        // operator codes without naming the internal enum type.
        getOperator = Expression.Lambda<Func<object, byte>>(
            Expression.Convert(Expression.Property(Expression.Convert(operatorCommand, dynamicCommandType), dynamicCommandType.GetProperty("Operator", instanceFlags)), typeof(byte)),
            operatorCommand).Compile();

        var functionCommand = Expression.Parameter(typeof(object));
        var identifierValues = Expression.Parameter(typeof(Dictionary<int, object>));
        var generatedValues = Expression.Parameter(typeof(object));
        // The overload is chosen by exact parameter types, Dictionary<int, object> and the
        // generated-values list; if no overload matches, GetMethod returns null and building the
        // call expression throws.
        var executeMethod = cachedType.GetMethod("Execute", instanceFlags, null, new[] { typeof(Dictionary<int, object>), resultListType }, null);
        // The generated-values argument must be a list made by createGeneratedValueList; Execute fills it
        // with the server-generated results for later back-propagation.
        executeFunctionCommand = Expression.Lambda<Action<object, Dictionary<int, object>, object>>(
            Expression.Call(Expression.Convert(functionCommand, cachedType), executeMethod, identifierValues, Expression.Convert(generatedValues, resultListType)),
            functionCommand, identifierValues, generatedValues).Compile();

        var currentValuesCommand = Expression.Parameter(typeof(object));
        // CurrentValues and OriginalValues are propagator results returned as object; they can be
        // passed to getStructuralType, getIndexFunc or, when unmodified, getUnmodifiedMemberValue.
        getCurrentValues = Expression.Lambda<Func<object, object>>(
            Expression.Property(Expression.Convert(currentValuesCommand, dynamicCommandType), dynamicCommandType.GetProperty("CurrentValues", instanceFlags)),
            currentValuesCommand).Compile();

        var originalValuesCommand = Expression.Parameter(typeof(object));
        getOriginalValues = Expression.Lambda<Func<object, object>>(
            Expression.Property(Expression.Convert(originalValuesCommand, dynamicCommandType), dynamicCommandType.GetProperty("OriginalValues", instanceFlags)),
            originalValuesCommand).Compile();

        // Propagator result
        var structuralResult = Expression.Parameter(typeof(object));
        // The structural type read here is what getMembers expects, so the two are chained to list
        // the members behind a propagator result.
        getStructuralType = Expression.Lambda<Func<object, StructuralType>>(
            Expression.Property(Expression.Convert(structuralResult, propagatorResultType), propagatorResultType.GetProperty("StructuralType", instanceFlags)),
            structuralResult).Compile();

        var structuralType = Expression.Parameter(typeof(StructuralType));
        // GetAllStructuralMembers is static, which is why the call below passes null as its
        // instance.
        var membersMethod = typeHelpersType.GetMethod("GetAllStructuralMembers", staticFlags, null, new[] { typeof(StructuralType) }, null);
        // Returns the members as object because the collection type is internal; callers index it
        // by the ordinals used with getUnmodifiedMemberValue.
        getMembers = Expression.Lambda<Func<StructuralType, object>>(
            Expression.Call(null, membersMethod, structuralType),
            structuralType).Compile();

        var treeCommand = Expression.Parameter(typeof(object));
        // This reads the command's stored tree; it can be passed to cloneTreeWithClauses to get a
        // rebuilt tree with replaced set clauses.
        getModificationTree = Expression.Lambda<Func<object, DbModificationCommandTree>>(
            Expression.Field(Expression.Convert(treeCommand, dynamicCommandType), dynamicCommandType.GetField("_modificationCommandTree", instanceFlags)),
            treeCommand).Compile();

        var edmProperty = Expression.Parameter(typeof(EdmProperty));
        // This yields true for key members, which callers can use to keep keys
        // out of set clauses.
        isKeyMember = Expression.Lambda<Func<EdmProperty, bool>>(
            Expression.Property(edmProperty, typeof(EdmProperty).GetProperty("IsKeyMember", instanceFlags)),
            edmProperty).Compile();

        var pairKey = Expression.Parameter(typeof(object));
        var pairValue = Expression.Parameter(typeof(object));
        var pairConstructor = resultPairType.GetConstructor(new[] { propagatorResultType, typeof(object) });
        // KeyValuePair is a struct, so the Convert to object boxes it; without it
        // Expression.Lambda rejects the body, because a value type is not reference-assignable to
        // the object return type.
        createGeneratedValuePair = Expression.Lambda<Func<object, object, object>>(
            Expression.Convert(Expression.New(pairConstructor, Expression.Convert(pairKey, propagatorResultType), pairValue), typeof(object)),
            pairKey, pairValue).Compile();

        var unmodifiedValue = Expression.Parameter(typeof(object));
        var memberOrdinal = Expression.Parameter(typeof(int));
        // The argument is cast to UnmodifiedStructuralValue, so only propagator results of that
        // nested kind can be passed; other kinds fail the cast at call time.
        var memberValueMethod = unmodifiedValueType.GetMethod("GetMemberValue", instanceFlags, null, new[] { typeof(int) }, null);
        getUnmodifiedMemberValue = Expression.Lambda<Func<object, int, object>>(
            Expression.Call(Expression.Convert(unmodifiedValue, unmodifiedValueType), memberValueMethod, memberOrdinal),
            unmodifiedValue, memberOrdinal).Compile();

        // Each call makes a new empty list typed for Execute and BackPropagateServerGen, which
        // take it as a plain object.
        createGeneratedValueList = Expression.Lambda<Func<object>>(
            Expression.New(resultListType.GetConstructor(Type.EmptyTypes)),
            Array.Empty<ParameterExpression>()).Compile();

        var identifierResult = Expression.Parameter(typeof(object));
        // Reads the int Identifier of a propagator result, again passed in as object and cast
        // inside.
        getIndexFunc = Expression.Lambda<Func<object, int>>(
            Expression.Property(Expression.Convert(identifierResult, propagatorResultType), propagatorResultType.GetProperty("Identifier", instanceFlags)),
            identifierResult).Compile();

        // Update translator
        var backPropagateTranslator = Expression.Parameter(typeof(object));
        var backPropagateValues = Expression.Parameter(typeof(object));
        var backPropagateMethod = updateTranslatorType.GetMethod("BackPropagateServerGen", instanceFlags, null, new[] { resultListType }, null);
        // The second argument is cast to the generated-values list type; passing the list that
        // executeFunctionCommand filled lets the translator write server-generated values back
        // into entries.
        backPropagateServerGen = Expression.Lambda<Action<object, object>>(
            Expression.Call(Expression.Convert(backPropagateTranslator, updateTranslatorType), backPropagateMethod, Expression.Convert(backPropagateValues, resultListType)),
            backPropagateTranslator, backPropagateValues).Compile();

        var acceptTranslator = Expression.Parameter(typeof(object));
        // Type.EmptyTypes picks the parameterless AcceptChanges overload; this pairs with turning
        // off AcceptChangesDuringUpdate, as the existing flag comment describes.
        acceptChanges = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(acceptTranslator, updateTranslatorType), updateTranslatorType.GetMethod("AcceptChanges", instanceFlags, null, Type.EmptyTypes, null)),
            acceptTranslator).Compile();

        // Set clauses
        var inputCommand = Expression.Parameter(typeof(object));
        // Returns the command's live list of pairs of an int and a set clause, not a copy made
        // here, so changes to it act on the command itself.
        getInputIdentifiers = Expression.Lambda<Func<object, List<KeyValuePair<int, DbSetClause>>>>(
            Expression.Field(Expression.Convert(inputCommand, dynamicCommandType), dynamicCommandType.GetField("_inputIdentifiers", instanceFlags)),
            inputCommand).Compile();

        var clauseProperty = Expression.Parameter(typeof(DbExpression));
        var clauseValue = Expression.Parameter(typeof(DbExpression));
        // The DbSetClause constructor is not public, so it is found with the binding-flag overload
        // of GetConstructor and called directly in the compiled body.
        var setClauseConstructor = typeof(DbSetClause).GetConstructor(instanceFlags, null, new[] { typeof(DbExpression), typeof(DbExpression) }, null);
        createSetClause = Expression.Lambda<Func<DbExpression, DbExpression, DbSetClause>>(
            Expression.New(setClauseConstructor, clauseProperty, clauseValue),
            clauseProperty, clauseValue).Compile();

        var sourceTree = Expression.Parameter(typeof(DbModificationCommandTree));
        var clauseMap = Expression.Parameter(typeof(Dictionary<DbSetClause, DbSetClause>));
        // RebuildCommandTree is static and takes a source tree plus a dictionary pairing set
        // clauses; the delegate returns whatever tree that method builds.
        var rebuildMethod = dynamicCommandType.GetMethod("RebuildCommandTree", staticFlags, null, new[] { typeof(DbModificationCommandTree), typeof(Dictionary<DbSetClause, DbSetClause>) }, null);
        cloneTreeWithClauses = Expression.Lambda<Func<DbModificationCommandTree, Dictionary<DbSetClause, DbSetClause>, DbModificationCommandTree>>(
            Expression.Call(null, rebuildMethod, sourceTree, clauseMap),
            sourceTree, clauseMap).Compile();

        var flagAdapter = Expression.Parameter(typeof(object));
        var flagValue = Expression.Parameter(typeof(bool));
        // Setting this flag controls whether the adapter accepts state changes itself after the
        // update; callers can turn it off to accept changes in their own order through
        // acceptChanges.
        setAcceptChangesDuringUpdate = Expression.Lambda<Action<object, bool>>(
            Expression.Assign(Expression.Property(Expression.Convert(flagAdapter, entityAdapterType), entityAdapterType.GetProperty("AcceptChangesDuringUpdate", instanceFlags)), flagValue),
            flagAdapter, flagValue).Compile();

        var modifiedTranslator = Expression.Parameter(typeof(object));
        // Pulls modified entries from the state manager into the translator; together with the
        // unchanged pull below it fills the translator before validation.
        pullModifiedEntries = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(modifiedTranslator, updateTranslatorType), updateTranslatorType.GetMethod("PullModifiedEntriesFromStateManager", instanceFlags, null, Type.EmptyTypes, null)),
            modifiedTranslator).Compile();

        var unchangedTranslator = Expression.Parameter(typeof(object));
        // Bound the same way as the modified pull, through the parameterless overload.
        pullUnchangedEntries = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(unchangedTranslator, updateTranslatorType), updateTranslatorType.GetMethod("PullUnchangedEntriesFromStateManager", instanceFlags, null, Type.EmptyTypes, null)),
            unchangedTranslator).Compile();

        var validatorTranslator = Expression.Parameter(typeof(object));
        // The _constraintValidator field is read inside the compiled body on each call, so the
        // delegate always uses the validator the translator holds at that moment.
        var constraintValidator = Expression.Field(Expression.Convert(validatorTranslator, updateTranslatorType), updateTranslatorType.GetField("_constraintValidator", instanceFlags));
        // It runs relationship constraint validation; it has to follow both
        // pulls so all related entries are loaded.
        validateConstraints = Expression.Lambda<Action<object>>(
            Expression.Call(constraintValidator, constraintValidatorType.GetMethod("ValidateConstraints", instanceFlags, null, Type.EmptyTypes, null)),
            validatorTranslator).Compile();

        var keyManagerTranslator = Expression.Parameter(typeof(object));
        // KeyManager is read as a property on each call, then
        // ValidateReferentialIntegrityGraphAcyclic is invoked on it.
        var keyManager = Expression.Property(Expression.Convert(keyManagerTranslator, updateTranslatorType), updateTranslatorType.GetProperty("KeyManager", instanceFlags));
        // It checks that the referential integrity graph has no cycle and
        // throws when one exists.
        validateGraphAcyclic = Expression.Lambda<Action<object>>(
            Expression.Call(keyManager, keyManagerType.GetMethod("ValidateReferentialIntegrityGraphAcyclic", instanceFlags, null, Type.EmptyTypes, null)),
            keyManagerTranslator).Compile();

        var dynamicTranslator = Expression.Parameter(typeof(object));
        // The method returns IEnumerable<UpdateCommand>; because IEnumerable<T> is covariant and
        // UpdateCommand is a class, that is reference-assignable to IEnumerable<object> without a
        // conversion.
        produceDynamicCommands = Expression.Lambda<Func<object, IEnumerable<object>>>(
            Expression.Call(Expression.Convert(dynamicTranslator, updateTranslatorType), updateTranslatorType.GetMethod("ProduceDynamicCommands", instanceFlags, null, Type.EmptyTypes, null)),
            dynamicTranslator).Compile();

        var functionTranslator = Expression.Parameter(typeof(object));
        produceFunctionCommands = Expression.Lambda<Func<object, IEnumerable<object>>>(
            Expression.Call(Expression.Convert(functionTranslator, updateTranslatorType), updateTranslatorType.GetMethod("ProduceFunctionCommands", instanceFlags, null, Type.EmptyTypes, null)),
            functionTranslator).Compile();

        // Command ordering
        var ordererTranslator = Expression.Parameter(typeof(object));
        var firstCommands = Expression.Parameter(typeof(IEnumerable));
        var secondCommands = Expression.Parameter(typeof(IEnumerable));
        // Enumerable.Concat is closed over UpdateCommand so the two untyped command sequences can
        // be joined into one typed sequence.
        var concatMethod = enumerableType.GetMethod("Concat", staticFlags).MakeGenericMethod(updateCommandType);
        var allCommands = Expression.Call(null, concatMethod, Expression.Convert(firstCommands, updateCommandsType), Expression.Convert(secondCommands, updateCommandsType));
        var ordererConstructor = commandOrdererType.GetConstructor(instanceFlags, null, new[] { updateCommandsType, updateTranslatorType }, null);
        // The first sequence is followed by the second, and the joined sequence plus the
        // translator go to the internal orderer constructor; the orderer is returned as object.
        combineEnumerables = Expression.Lambda<Func<object, IEnumerable, IEnumerable, object>>(
            Expression.New(ordererConstructor, allCommands, Expression.Convert(ordererTranslator, updateTranslatorType)),
            ordererTranslator, firstCommands, secondCommands).Compile();

        var verticesGraph = Expression.Parameter(typeof(object));
        // The graph accessors cast their argument to Graph<UpdateCommand> and return its private
        // vertex set as object.
        getVertexSet = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(verticesGraph, graphType), graphType.GetField("m_vertices", instanceFlags)),
            verticesGraph).Compile();

        var successorGraph = Expression.Parameter(typeof(object));
        // Returns the private successor map, giving the outgoing edges of each vertex.
        getEdgeMap = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(successorGraph, graphType), graphType.GetField("m_successorMap", instanceFlags)),
            successorGraph).Compile();

        var predecessorGraph = Expression.Parameter(typeof(object));
        // Returns the private predecessor counts, the per-vertex in-degree a topological sort
        // works from.
        getInDegreeMap = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(predecessorGraph, graphType), graphType.GetField("m_predecessorCounts", instanceFlags)),
            predecessorGraph).Compile();

        // TryTopologicalSort on this class is closed over UpdateCommand and kept as a MethodInfo,
        // because the element type is only known at run time.
        tryTopologicalSortMethod = typeof(AsyncFieldLoader).GetMethod("TryTopologicalSort", staticFlags).MakeGenericMethod(updateCommandType);

        var errorTranslator = Expression.Parameter(typeof(object));
        var remainderCommands = Expression.Parameter(typeof(IEnumerable));
        // The remaining commands arrive as a non-generic IEnumerable, so Cast<UpdateCommand> turns
        // them into the typed sequence DependencyOrderingError accepts.
        var typedRemainder = Expression.Call(typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(updateCommandType), remainderCommands);
        var orderingErrorMethod = updateTranslatorType.GetMethod("DependencyOrderingError", instanceFlags, null, new[] { updateCommandsType }, null);
        // The delegate only builds and returns the ordering exception from the translator;
        // throwing it is left to the caller.
        buildException = Expression.Lambda<Func<object, IEnumerable, Exception>>(
            Expression.Call(Expression.Convert(errorTranslator, updateTranslatorType), orderingErrorMethod, typedRemainder),
            errorTranslator, remainderCommands).Compile();
    }
}
