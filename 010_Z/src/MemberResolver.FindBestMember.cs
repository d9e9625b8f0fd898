/*
 * Tries to break a tie among overload candidates. It acts only when the given best member is
 * flagged ambiguous and not dynamic, and some collected parameter passes the collector's test. It
 * then walks parameter positions up to the smallest group count, adding members whose group
 * matches each distinct value type found at that position. If this selects part of the list but
 * not all of it, the members in that subset go through the cache's ClearAmbiguous delegate and
 * ChooseBestCandidate runs again on them. In every other case the given best member is returned
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    internal static ApplicableMember FindBestMember(List<ApplicableMember> members, ApplicableMember bestMember)
    {
        var collector = new MemberResolver.ParameterCollector();
        collector.Parameters = members.SelectMany(MemberResolver.DelegateCache.Instance.SelectParameters).ToList();
        if (bestMember.IsAmbiguous)
        {
            if (!bestMember.IsDynamic)
            {
                if (collector.Parameters.Any(collector.IsAmbiguousParameter))
                {
                    var grouping = new MemberResolver.GroupingContext();
                    grouping.SelectedMembers = new List<ApplicableMember>();
                    grouping.Groups = members.Select(MemberResolver.DelegateCache.Instance.GroupParameters).ToList();
                    // Min cannot see an empty list here: reaching this point needs collector.Parameters
                    // to hold an item, which requires members to be non-empty.
                    int minCount = grouping.Groups.Min(MemberResolver.DelegateCache.Instance.CountParameters);

                    var scan = new MemberResolver.ScanState();
                    scan.Grouping = grouping;
                    scan.Index = 0;
                    // Index stays below the smallest count, so groups with counts 3 and 2 are
                    // scanned only at positions 0 and 1.
                    while (scan.Index < minCount)
                    {
                        // Distinct makes each type run once per position, so SelectedMembers does not receive
                        // the same matches several times from one type.
                        foreach (System.Type type in scan.Grouping.Groups.Where(scan.IsAmbiguousAtIndex).Select(scan.ValueTypeAtIndex).Distinct().ToList())
                        {
                            var candidate = new MemberResolver.TypeCandidate();
                            candidate.Scan = scan;
                            candidate.ValueType = type;
                            candidate.Scan.Grouping.SelectedMembers.AddRange(candidate.Scan.Grouping.Groups.Where(candidate.IsExactAtIndex).Select(MemberResolver.DelegateCache.Instance.SelectGroupMember).ToList());
                        }

                        scan.Index++;
                    }

                    if (grouping.SelectedMembers.Any())
                    {
                        // Filtering members rather than copying SelectedMembers keeps each member
                        // at most once and in its original order.
                        var remaining = members.Where(grouping.IsSelected).ToList();
                        // The choice is rerun only when the subset is smaller than the list; if
                        // every member was selected, bestMember stands.
                        if (members.Count() != remaining.Count())
                        {
                            remaining.ForEach(MemberResolver.DelegateCache.Instance.ClearAmbiguous);
                            bestMember = ChooseBestCandidate(remaining, true);
                        }
                    }
                }
            }
        }

        return bestMember;
    }
}
