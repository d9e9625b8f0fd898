/*
 * Provides an ExecutionPlanner subclass that adds no members, so all planning is inherited.
 */
using GarbeNia;

internal class DefaultBulkContext : ExecutionPlanner
{
}
