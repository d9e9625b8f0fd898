/*
 * Holds the temporal filter kind and its start and end dates. QueryHookCommandTableBuilder reads
 * these to write the FOR SYSTEM_TIME clause.
 */
using System;

namespace Z.EntityFramework.Plus;

public abstract class TemporalTableBuilder : BaseQueryHookAction
{
    private TemporalTableFilterKind filterKind;
    private DateTime startDateTime;
    private DateTime endDateTime;

    public TemporalTableFilterKind FilterKind { get => filterKind; set => filterKind = value; }
    public DateTime StartDateTime { get => startDateTime; set => startDateTime = value; }
    public DateTime EndDateTime { get => endDateTime; set => endDateTime = value; }
}
