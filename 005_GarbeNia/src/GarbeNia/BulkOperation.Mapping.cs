using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Rebuilds gzx as every han column with gyu true and gyv false, minus the columns matched
        /// by RebuildFilterOne. With eligible A, B, C and a filter picking B, gzx ends as A, C. An
        /// empty filter leaves all eligible columns.
        /// </summary>
        private void RebuildSetOne()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterOne);
            var lstColumnMappings = this.Context.gzx;

            // The list is cleared in place rather than replaced, so other holders of this gzx
            // reference see the rebuilt contents.
            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                // A member path is matched to columns by gyk, so one path can remove several
                // columns. A matched column that was never eligible makes Remove a no-op.
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    // List.Remove drops only the first equal entry. This leaves no copies only
                    // while han holds each column once.
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildSetOne, for gzu. It clears anything AppendSetTwo added earlier,
        /// so to keep both results this must run before that append.
        /// </summary>
        private void RebuildSetTwo()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterTwo);
            var lstColumnMappings = this.Context.gzu;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for gzv. Running AppendSetFour before it loses that append.
        /// </summary>
        private void RebuildSetThree()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterThree);
            var lstColumnMappings = this.Context.gzv;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Only ever sets gyj to true; columns not matched keep whatever value they already had.
        /// Running it again changes nothing further.
        /// </summary>
        private void FlagSetOne()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterOne);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gyj = true;
                }
            }
        }

        private void FlagSetTwo()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterTwo);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gym = true;
                }
            }
        }

        private void FlagSetThree()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterThree);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gyn = true;
                }
            }
        }

        private void FlagSetFour()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterFour);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gys = true;
                }
            }

        }

        private void FlagSetFive()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterFive);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gyr = true;
                }
            }
        }

        /// <summary>
        /// Same rebuild for gzs. Running AppendSetEight before it loses that append.
        /// </summary>
        private void RebuildSetFour()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterFour);
            var lstColumnMappings = this.Context.gzs;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for gzt. Running AppendSetSeven before it loses that append.
        /// </summary>
        private void RebuildSetFive()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterFive);
            var lstColumnMappings = this.Context.gzt;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for gzy. Running AppendSetFive before it loses that append.
        /// </summary>
        private void RebuildSetSix()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterSix);
            var lstColumnMappings = this.Context.gzy;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Appends the columns matched by AppendFilterOne to gzw, with no eligibility check on gyu
        /// or gyv. Nothing is deduplicated, so a second call or a repeated path adds the same
        /// column again.
        /// </summary>
        private void AppendSetOne()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterOne);

            // Matches are gathered first and then added with a single AddRange, keeping them in
            // filter order after the existing entries.
            var lstDbColumn = new List<ColumnMapping2>();

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstDbColumn.Add(column);
                }
            }

            this.Context.gzw.AddRange(lstDbColumn);
        }

        /// <summary>
        /// Appends to gzu, which RebuildSetTwo clears and refills. Calling this after that rebuild
        /// keeps both sets of columns.
        /// </summary>
        private void AppendSetTwo()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterTwo);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzu.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends to gzx after whatever RebuildSetOne left there. Running RebuildSetOne afterward
        /// discards these columns.
        /// </summary>
        private void AppendSetThree()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterThree);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzx.AddRange(lstColumnMappings);
        }

        private void AppendSetFour()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterFour);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzv.AddRange(lstColumnMappings);
        }

        private void AppendSetFive()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterFive);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzy.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Same rebuild for gzz. Running AppendSetSix before it loses that append.
        /// </summary>
        private void RebuildSetSeven()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(RebuildFilterSeven);
            var lstColumnMappings = this.Context.gzz;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.han.Where(x => x.gyu == true && x.gyv == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        private void AppendSetSix()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterSix);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzz.AddRange(lstColumnMappings);
        }

        private void AppendSetSeven()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterSeven);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzt.AddRange(lstColumnMappings);
        }

        private void AppendSetEight()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(AppendFilterEight);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.gzs.AddRange(lstColumnMappings);
        }

        private void FlagSetSix()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(FlagFilterSix);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.han.Where(x => x.gyk == item.gyk))
                {
                    column.gyk = true;
                }
            }
        }
    }
}
