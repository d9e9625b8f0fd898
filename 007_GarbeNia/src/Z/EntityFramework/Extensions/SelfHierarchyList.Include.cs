/*
 * Collects the Include paths of a query. For each IncludeSpan call with one constant argument,
 * reflection reads that argument's _spanList field and then each span's Navigations field.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    public class SelfHierarchyListIncludeVisitor : ExpressionVisitor
    {
        public List<string> Navigations = new List<string>();

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.Name == "IncludeSpan" && node.Arguments.Count == 1 && node.Arguments[0] is ConstantExpression)
            {
                var arg1 = ((ConstantExpression)node.Arguments[0]).Value;

                var spanList = (IEnumerable)arg1.GetType().GetField("_spanList", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(arg1);
                foreach (var span in spanList)
                {
                    List<string> navigations = (List<string>)span.GetType().GetField("Navigations", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(span);
                    // Each span becomes one dotted path, so navigations [Children, Parent] give
                    // "Children.Parent", and visiting then continues into the call's children.
                    Navigations.Add(string.Join(".", navigations));
                }
            }

            return base.VisitMethodCall(node);
        }
    }
}
