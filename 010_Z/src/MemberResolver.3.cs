using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class MemberResolver
{
    internal static ApplicableMember FindBestMember(List<ApplicableMember> members, ApplicableMember bestMember)
    {
        var collector = new MemberResolver.ParameterCollector();
        collector.bju = members.SelectMany(MemberResolver.DelegateCache.bex.bhh).ToList();
        if (bestMember.bdi)
        {
            if (!bestMember.bdt)
            {
                if (collector.bju.Any(collector.bjv))
                {
                    var grouping = new MemberResolver.GroupingContext();
                    grouping.bjz = new List<ApplicableMember>();
                    grouping.bjy = members.Select(MemberResolver.DelegateCache.bex.bhi).ToList();
                    // Min cannot see an empty list here: reaching this point needs collector.bju
                    // to hold an item, which requires members to be non-empty.
                    int minCount = grouping.bjy.Min(MemberResolver.DelegateCache.bex.bhj);

                    var scan = new MemberResolver.ScanState();
                    scan.bkc = grouping;
                    scan.bkb = 0;
                    // Positions run from zero up to, but not including, minCount. If minCount is
                    // zero, nothing is collected and bestMember is returned unchanged.
                    while (scan.bkb < minCount)
                    {
                        // Distinct makes each type run once per position, so bjz does not receive
                        // the same matches several times from one type.
                        foreach (System.Type type in scan.bkc.bjy.Where(scan.bkd).Select(scan.bke).Distinct().ToList())
                        {
                            var candidate = new MemberResolver.TypeCandidate();
                            candidate.bkk = scan;
                            candidate.bkj = type;
                            candidate.bkk.bkc.bjz.AddRange(candidate.bkk.bkc.bjy.Where(candidate.bkl).Select(MemberResolver.DelegateCache.bex.bhk).ToList());
                        }

                        scan.bkb++;
                    }

                    if (grouping.bjz.Any())
                    {
                        var remaining = members.Where(grouping.bka).ToList();
                        // Choose again only if the filter removed a member. Otherwise bestMember
                        // already reflects the same list.
                        if (members.Count() != remaining.Count())
                        {
                            // This runs on every remaining member before ChooseBestCandidate sees
                            // them.
                            remaining.ForEach(MemberResolver.DelegateCache.bex.bhl);
                            bestMember = ChooseBestCandidate(remaining, true);
                        }
                    }
                }
            }
        }

        return bestMember;
    }
}
