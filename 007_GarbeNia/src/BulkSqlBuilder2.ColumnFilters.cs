/*
 * Decides, column by column, whether a bulk insert, update, merge or synchronize statement writes
 * a column and what SQL text it gets. Each small nested class holds a context field, set by object
 * initializer before use, and exposes one predicate or renderer that a caller can pass as a filter
 * or projection over a column list. Settings come from the column state, its optional Mapping, or
 * the operation in the BulkContext.
 */
using System;
using System.Collections.Generic;
using GarbeNia;

partial class BulkSqlBuilder2
{
	private sealed class ColumnListScope
	{
		public BulkContext Context;

		/// <summary>
		/// A column is dropped when the ignore flag for the current action is set on the state or
		/// on its Mapping, and a null Mapping counts as not ignoring. Any action other than Insert,
		/// Merge or Synchronize keeps every column.
		/// </summary>
		internal bool ShouldInsertColumn(ColumnMappingState i)
		{
			if (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Insert && (i.IgnoreOnInsert || i.Mapping != null && i.Mapping.IgnoreOnInsert) || Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && (i.IgnoreOnMergeInsert || i.Mapping != null && i.Mapping.IgnoreOnMergeInsert) || Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeInsert || i.Mapping != null && i.Mapping.IgnoreOnSynchronizeInsert))
			{
				return false;
			}
			 return true;
		}

		/// <summary>
		/// A FormulaInsert wins outright. If the resolution is Null, the column is wrapped so that
		/// NULLs get the default. The resolution comes from the Mapping, or from the operation when
		/// the Mapping is null or set to Default. For example, ColumnName Qty with default SQL 0
		/// gives CASE WHEN Qty IS NULL THEN 0 ELSE Qty END. Otherwise the bare column name is
		/// returned.
		/// </summary>
		internal string ResolveInsertValue(ColumnMappingState i)
		{
			if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaInsert))
			{
				return i.Mapping.FormulaInsert;
			}

			if ((Context.Operation.DefaultValueResolution == DefaultValueResolutionType.Null && (i.Mapping == null || i.Mapping.DefaultValueResolution == DefaultValueResolutionType.Default)) || (i.Mapping != null && i.Mapping.DefaultValueResolution == DefaultValueResolutionType.Null))
			{
				// The wrap needs a default to substitute: a non-empty Mapping.DefaultValueSql, or
				// a schema DefaultValueSql that differs from the marker string checked here.
				if ((i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.DefaultValueSql)) || i.SchemaColumn.DefaultValueSql != "ZZZ_NO_DEFAULT")
				{
					var resolvedDefaultValueResolution = (i.Mapping == null || i.Mapping.DefaultValueResolution == DefaultValueResolutionType.Default) ? Context.Operation.DefaultValueResolution : i.Mapping.DefaultValueResolution;

					if (resolvedDefaultValueResolution == DefaultValueResolutionType.Null)
					{
						// The mapping's default SQL takes precedence over the schema's.
						var defaultValueSql = (i.Mapping == null || string.IsNullOrEmpty(i.Mapping.DefaultValueSql)) ? i.SchemaColumn.DefaultValueSql : i.Mapping.DefaultValueSql;

						return $"CASE WHEN {i.ColumnName} IS NULL THEN {defaultValueSql} ELSE {i.ColumnName} END";
					}

					throw new Exception("Oops! There is a logic error in the default value resolution: " + resolvedDefaultValueResolution.ToString());
				}
			}
			
			return i.ColumnName;
		}
	}

	/// <summary>
	/// Each renderer forwards the column and this Context to the builder's GetColumnMatchCondition,
	/// so Builder and Context must both be set first.
	/// </summary>
	private sealed class ExpressionContext
	{
		public BulkSqlBuilder2 Builder;
		public BulkContext Context;

		internal string RenderKeyExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}

		internal string RenderInsertExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}

		internal string RenderUpdateExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}

		internal string RenderDeleteExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}

		internal string RenderMergeExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}
	}

	private sealed class ColumnExpressionContext
	{
		public BulkSqlBuilder2 Builder;
		public BulkContext Context;

		internal string RenderExpression(ColumnMappingState i)
		{
			return Builder.GetColumnMatchCondition(Context, i);
		}
	}

	private sealed class MappingListContext
	{
		public System.Collections.Generic.List<ColumnMappingState> Mappings;

		/// <summary>
		/// Membership is decided by SchemaColumn, not by the state object, so another state for the
		/// same schema column still counts as present. An empty list gives false.
		/// </summary>
		internal bool ContainsMapping(ColumnMappingState i)
		{
			return Mappings.Exists(j => j.SchemaColumn == i.SchemaColumn);
		}
	}

	private sealed class ColumnListContext
	{
		public System.Collections.Generic.List<ColumnMappingState> Columns;

		internal bool ContainsColumn(ColumnMappingState i)
		{
			return Columns.Exists(j => j.SchemaColumn == i.SchemaColumn);
		}
	}

	private sealed class CandidateListContext
	{
		public System.Collections.Generic.List<ColumnMappingState> Candidates;

		internal bool ContainsCandidate(ColumnMappingState i)
		{
			return Candidates.Exists(j => j.SchemaColumn == i.SchemaColumn);
		}
	}

	private sealed class UpdateColumnContext
	{
		public BulkContext Context;

		/// <summary>
		/// Mirrors ShouldInsertColumn with the update-side ignore flags.
		/// </summary>
		internal bool ShouldUpdateColumn(ColumnMappingState i)
		{
			if (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Update && (i.IgnoreOnUpdate || i.Mapping != null && i.Mapping.IgnoreOnUpdate) || Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && (i.IgnoreOnMergeUpdate || i.Mapping != null && i.Mapping.IgnoreOnMergeUpdate) || Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeUpdate || i.Mapping != null && i.Mapping.IgnoreOnSynchronizeUpdate))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds one SET item, checking the cases in order. A FormulaUpdate is used as is. Next, a
		/// coalesce setting for the current action keeps the destination value when the staged one
		/// is NULL. Next, a coalesce-destination setting keeps a non-NULL destination value.
		/// Otherwise the staged value is copied. With DbTypeName X and ColumnName Y, the coalesce
		/// case yields X = ISNULL(StagingTable.Y, DestinationTable.X).
		/// </summary>
		internal string BuildUpdateClause(ColumnMappingState i)
		{
			if (i.Mapping != null && !string.IsNullOrEmpty(i.Mapping.FormulaUpdate))
			{
				return i.DbTypeName + " = " + i.Mapping.FormulaUpdate;
			}
			else if ((i.Mapping != null && i.Mapping.FormulaType == GarbeNia.ColumnMappingFormulaType.UpdateIfNotNull) || ((Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Update && Context.Operation.OnUpdateUseCoalesce) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && Context.Operation.OnMergeUpdateUseCoalesce) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && Context.Operation.OnSynchronizeUpdateUseCoalesce) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Update && i.CoalesceOnUpdate) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && i.CoalesceOnMergeUpdate) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && i.CoalesceOnSynchronizeUpdate)))
			{
				return i.DbTypeName + " = ISNULL(StagingTable." + i.ColumnName + ", DestinationTable." + i.DbTypeName + ")";
			}
			else if ((Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Update && Context.Operation.OnUpdateUseCoalesceDestination) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && Context.Operation.OnMergeUpdateUseCoalesceDestination) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && Context.Operation.OnSynchronizeUpdateUseCoalesceDestination) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Update && i.CoalesceDestinationOnUpdate) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && i.CoalesceDestinationOnMergeUpdate) || (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && i.CoalesceDestinationOnSynchronizeUpdate))
			{
				return i.DbTypeName + " = ISNULL(DestinationTable." + i.DbTypeName + ", StagingTable." + i.ColumnName + ")";
			}

			return i.DbTypeName + " = StagingTable." + i.ColumnName;
		}
	}

	/// <summary>Holds the operation an output statement is built for.</summary>
	private sealed class OperationFilter
	{
		public GarbeNia.BulkOperation Operation;

		/// <summary>A mapping the matched branch of a merge or synchronize writes.</summary>
		internal bool IsMatchedColumnUpdatable(GarbeNia.ColumnMapping i)
		{
			// Output-only mappings and primary keys are never written by the matched branch.
			if (i.Direction == GarbeNia.ColumnMappingDirectionType.Output || i.IsPrimaryKey)
			{
				return false;
			}

			// Every action other than Synchronize is judged by the merge flag, and only the
			// mapping's own flag is read.
			return Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize ? !i.IgnoreOnSynchronizeUpdate : !i.IgnoreOnMergeUpdate;
		}
	}

	/// <summary>Selects the columns the insert branch writes, by the same rule as ColumnListScope.</summary>
	private sealed class InsertColumnFilter
	{
		public BulkContext Request;

		internal bool IsInsertableColumn(ColumnMappingState i)
		{
			// A new ColumnListScope is built on each call, so a changed Request takes effect on
			// the next call.
			return new ColumnListScope { Context = Request }.ShouldInsertColumn(i);
		}
	}
}
