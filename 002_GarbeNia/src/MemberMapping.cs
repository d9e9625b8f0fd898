/*
 * Splits a member name into segments, one per dot-separated part, each marked as a member step.
 * For ExpandoObject, the whole name stays one segment when
 * BulkOperationManager.ForceExpandoAsDictionaryEntryName is set or the name contains both a dot
 * and a space, so "Order Total.Net" is kept intact while "Address.City" becomes two segments.
 * NestedLinks stays null until it is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GarbeNia;
using GarbeNia.Internal;
using System.Dynamic;
internal class MemberMapping
{
    internal System.Collections.Generic.List<ContentSection> SegmentList;
    internal List<ToggleOption> Links;
    public MemberMapping(System.Type type, string memberName)
    {
        SegmentList = new List<ContentSection>();
        if (type == typeof(ExpandoObject)
        && (BulkOperationManager.ForceExpandoAsDictionaryEntryName
        || (memberName.Contains(".") && memberName.Contains(" "))))
        {
            SegmentList.Add(new ContentSection() { Name = memberName, Kind = ExecutionPhase.Member });
            return;
        }
        memberName.StartsWith_InvariantCulture_Core("((");
        // StringSplitOptions.None keeps empty parts, so "A..B" yields three segments, the middle
        // one empty.
        var parts = memberName.Split(new char[] { '.' }, StringSplitOptions.None);
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index];
            SegmentList.Add(new ContentSection() { Name = part, Kind = ExecutionPhase.Member });
        }
    }
    public List<ContentSection> Segments
    {
        get { return SegmentList; }
        set { SegmentList = value; }
    }
    public System.Collections.Generic.List<ToggleOption> NestedLinks
    {
        get { return Links; }
        set { Links = value; }
    }
}
