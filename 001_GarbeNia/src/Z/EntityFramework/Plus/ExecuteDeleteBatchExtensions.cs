using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
namespace Z.EntityFramework.Plus;

/// <summary>
/// A class extending Queryable providing methods to execute ExecuteDeleteBatch.
/// </summary>
public static class ExecuteDeleteBatchExtensions
{
    #region ExecuteDeleteBatch

    /// <summary>
    /// Asynchronously performs a batch delete on an IQueryable source.
    /// </summary>
    /// <typeparam name="TSource">The type of elements of source.</typeparam>
    /// <param name="query">The source for query elements.</param>
    /// <param name="batchSize">The number of elements to select into each batch for processing.</param>
    /// <param name="cancellationToken">Enables cooperative cancellation between threads.</param>
    /// <returns>Number of rows affected in the underlying data store by the execution of the command.</returns>
    public static async Task<int> ExecuteDeleteBatchAsync<TSource>(this IQueryable<TSource> query, int batchSize, CancellationToken cancellationToken = default) where TSource : class
    {
        if (batchSize <= 0)
        {
            throw new Exception("Oops! The batch size must be greater than 0.");
        }

        // Each ExecuteDelete removes at most batchSize rows; the loop stops at the first chunk
        // that comes back short. With 2500 matching rows and a batch size of 1000, three deletes
        // remove 1000, 1000 and 500, and the total is 2500.
        query = query.Take(batchSize);

        var isInMemory = query.IsUsingInMemoryDatabase("ExecuteDeleteBatch");

        if (isInMemory)
        {
            throw new Exception("Oops! The InMemory provider does not support ExecuteDelete or ExecuteDeleteBatch.");
        }

        IDbContextTransaction? currentTransaction = null;

        var dbContext = query.GetDbContext();

        using ConnectionScope cd = new ConnectionScope(cancellationToken);
        await cd.OpenAsync(dbContext, false).ConfigureAwait(false);

        // A transaction is only opened when the caller has none; an existing transaction is left
        // for the caller to commit or roll back, so the chunks join it.
        var noTransaction = dbContext.HasNoTransaction();

        if (noTransaction)
        {
            currentTransaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        int totalRowsAffected = 0;
        try
        {
            int rowsAffected;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A cancellation requested mid-loop surfaces here or from the check above it, and
                // the catch rolls back the transaction opened below, so chunks already deleted in
                // it are undone.
                rowsAffected = await new BatchDelete().ExecuteAsync(query, cancellationToken).ConfigureAwait(false);

                // A count of -1 would never equal batchSize, so the loop would end silently after
                // one chunk; throwing keeps a partial delete from being reported as complete.
                if (rowsAffected == -1)
                {
                    throw new Exception("Oops! The affected row count was negative (-1), which is not expected.");
                }

                totalRowsAffected += rowsAffected;
            } while (rowsAffected == batchSize);
        }
        catch (Exception ex)
        {
            if (noTransaction)
            {
                // Only reached when this method began the transaction, so currentTransaction is
                // set here.
                await currentTransaction!.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }

            // Rethrowing this way keeps the original stack trace after the awaited rollback.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        // The commit runs only after every chunk succeeded, so without an outer transaction the
        // whole delete applies atomically.
        if (noTransaction)
        {
            await currentTransaction!.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return totalRowsAffected;
    }

    /// <summary>
    /// Performs a batch delete on an IQueryable source.
    /// </summary>
    /// <typeparam name="TSource">The type of elements of source.</typeparam>
    /// <param name="query">The source for query elements.</param>
    /// <param name="batchSize">The number of elements to select into each batch for processing.</param>
    /// <returns>Number of rows affected in the underlying data store by the execution of the command.</returns>
    public static int ExecuteDeleteBatch<TSource>(this IQueryable<TSource> query, int batchSize) where TSource : class
    {
        if (batchSize <= 0)
        {
            throw new Exception("Oops! The batch size must be greater than 0.");
        }

        query = query.Take(batchSize);

        var isInMemory = query.IsUsingInMemoryDatabase("ExecuteDeleteBatch");

        if (isInMemory)
        {
            throw new Exception("Oops! The InMemory provider does not support ExecuteDelete or ExecuteDeleteBatch.");
        }

        IDbContextTransaction? currentTransaction = null;

        var dbContext = query.GetDbContext();

        using OpenedConnectionScope cd = new OpenedConnectionScope(new ContextDbConnection(dbContext), false);

        var noTransaction = dbContext.HasNoTransaction();

        if (noTransaction)
        {
            currentTransaction = dbContext.Database.BeginTransaction();
        }

        int totalRowsAffected = 0;
        try
        {
            int rowsAffected;
            do
            {
                // Unlike the async version, this loop has no cancellation check between chunks.
                // BatchDelete runs EF Core's ExecuteDelete, or the keyed delete MySQL servers accept.
                rowsAffected = new BatchDelete().Execute(query);
                if (rowsAffected == -1)
                {
                    throw new Exception("Oops! The affected row count was negative (-1), which is not expected.");
                }

                totalRowsAffected += rowsAffected;
            } while (rowsAffected == batchSize);
        }
        catch
        {
            if (noTransaction)
            {
                currentTransaction!.Rollback();
            }

            // A bare throw keeps the original stack trace; no await happens between the catch and
            // the rethrow.
            throw;
        }

        if (noTransaction)
        {
            currentTransaction!.Commit();
        }

        return totalRowsAffected;
    }

    #endregion

    #region Set Properties

    /// <summary>
    /// Set dynamically the properties from an expando object.
    /// </summary>
    /// <typeparam name="TSource">The type of elements of source.</typeparam>
    /// <param name="builder">The direct set operation builder.</param>
    /// <param name="expandoObject">The dynamic expando object.</param>
    /// <returns>The direct set operation builder.</returns>
    public static UpdateSettersBuilder<TSource> SetProperties<TSource>(this UpdateSettersBuilder<TSource> builder, ExpandoObject expandoObject) where TSource : class
    {
        // ExpandoObject implements IDictionary<string, object?>, so each dynamic member becomes
        // one column setter.
        return builder.SetProperties((IDictionary<string, object?>)expandoObject);
    }

    /// <summary>
    /// Set dynamically the properties from a dictionary.
    /// </summary>
    /// <typeparam name="TSource">The type of elements of source.</typeparam>
    /// <param name="builder">The direct set operation builder.</param>
    /// <param name="dictionary">The dynamic expando object.</param>
    /// <returns>The direct set operation builder.</returns>
    public static UpdateSettersBuilder<TSource> SetProperties<TSource>(this UpdateSettersBuilder<TSource> builder, IDictionary<string, object?> dictionary) where TSource : class
    {
        // =>
        // builder.SetProperty(x => x.MyColumn, "value")

        foreach (var item in dictionary)
        {
            // x =>
            var parameter = Expression.Parameter(typeof(TSource), "x");

            // x.Property
            var left = BulkOperationExtensions2.BuildMemberAccess(parameter.Type, parameter, item.Key, true);

            // x => x.Property
            var leftExpression = ExpressionBuilder.CreateFuncLambda(parameter, left);

            // "value"
            var right = ExpressionBuilder.ConvertConstant(left, item.Value);

            builder.SetProperty(leftExpression, right);
        }

        // Setters are added in the dictionary's enumeration order; an empty dictionary adds none
        // and returns the builder unchanged.
        return builder;
    }

    /// <summary>
    /// Set dynamically the properties from a specific property expression.
    /// </summary>
    /// <typeparam name="TSource">The type of elements of source.</typeparam>
    /// <param name="builder">The direct set operation builder.</param>
    /// <param name="valueExpression">The value expression to extract column set.</param>
    /// <returns>The direct set operation builder.</returns>
    public static UpdateSettersBuilder<TSource> SetProperties<TSource>(this UpdateSettersBuilder<TSource> builder, Expression<Func<TSource, object>> valueExpression) where TSource : class
    {
        // x => new Customer()
        // {
        //    Code = x
        // }

        var body = ExpressionBuilder.GetMemberBindings(valueExpression.Body, "SetProperties");

        // Each member binding of the projection becomes one setter, keyed by the bound member's
        // name on TSource.
        for (var i = 0; i < body.Count; i++)
        {
            // A fresh tracker per binding, so a parameter found in one selector does not mark the
            // others.
            var parameterTracker = new ParameterTracker();

            var member = body[i].Item1;
            var selector = body[i].Item2;

            // x =>
            var builderParameter = Expression.Parameter(typeof(TSource), "x");

            // x.Age
            var left = BulkOperationExtensions2.BuildMemberAccess(builderParameter.Type, builderParameter, member.Name, false);
            var leftExpression = ExpressionBuilder.CreateFuncLambda(builderParameter, left);

            parameterTracker.ReplaceParameter = false;
            // The projection's own parameter is the one to look for inside each selector.
            parameterTracker.PeObjType = valueExpression.Parameters[0];
            ExpressionHelper.ReplaceNodes<ParameterExpression>(selector, parameterTracker.HandleOldExpressionParameter);

            // A selector that never reads the row is a plain value and is passed as a
            // constant-like expression; one that does must become a lambda over the row.
            if (!parameterTracker.ReplaceParameter)
            {
                var right = ExpressionBuilder.ConvertToType(left, selector);

                // builder.SetProperty(x => x.Age, x => x.Age);
                builder.SetProperty(leftExpression, right);
            }
            else
            {
                // x =>
                var exactBuilderParameter = Expression.Parameter(typeof(TSource), "x");

                // Replace x by "exactBuilderParameter"
                var replaceVisitor = new ParameterReplacer(parameterTracker.PeObjType, exactBuilderParameter);
                // The projection's parameter is swapped for the new setter parameter, so the value
                // lambda binds to the same row being updated, as in x.Age + 2.
                var replaceVisitorSelector = replaceVisitor.Visit(selector);

                var exactRight = ExpressionBuilder.CreateConvertedLambda(exactBuilderParameter, left, replaceVisitorSelector);

                // builder.SetProperty(x => x.Age, x => x.Age + 2);
                builder.SetProperty(leftExpression, exactRight);
            }
        }

        return builder;
    }

    #endregion

    #region Nested type: ParameterTracker

    /// <summary>
    /// Records whether a selector expression refers to the projection's parameter;
    /// HandleOldExpressionParameter returns each node unchanged, so it only observes.
    /// </summary>
    private sealed class ParameterTracker
    {
        public ParameterExpression? PeObjType { get; set; }
        public bool ReplaceParameter { get; set; } = false;

        public Expression HandleOldExpressionParameter(ParameterExpression i)
        {
            // Compared by reference: only this exact ParameterExpression instance counts, not
            // another parameter of the same type or name.
            if (i == PeObjType)
            {
                ReplaceParameter = true;
            }

            return i;
        }
    }

    #endregion
}
