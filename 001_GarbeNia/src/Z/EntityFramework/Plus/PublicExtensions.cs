using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Z.EntityFramework.Plus
{
	/// <summary>
	/// A class int contains public extension methods of the library
	/// </summary>
	public static class PublicExtensions
	{
		#region Get TagWith CallSite

		/// <summary>
		/// Gets the TagWithCallSite values.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns>
		///   List&lt;TagWithCallSiteInfo&gt;.
		/// </returns>
		public static List<TagWithCallSiteInfo> GetTagWithCallSiteValues(this IQueryable source)
		{
			// Walks the whole query expression tree, so every TagWithCallSite call in the chain is
			// collected, outermost call first. Throws if any such call has a format the visitor
			// cannot read.
			var visitor = new TagWithCallSiteVisitor();
			visitor.Visit(source.Expression);
			return visitor.Values;
		}

		/// <summary>
		/// Gets the tag literals, skipping tags whose format is not supported.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns>
		///   List&lt;System.String&gt;.
		/// </returns>
		internal static List<string> GetTagLiterals(this IQueryable source)
		{
			// Never throws: a TagWith call whose text argument is not a constant string is
			// skipped, so the list may be shorter than the number of tags.
			var visitor = new TagWithVisitor();
			visitor.Visit(source.Expression);
			return visitor.Values;
		}

		/// <summary>
		/// Gets the tag with values.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns>
		///   List&lt;System.String&gt;.
		/// </returns>
		public static List<string> GetTagWithValues(this IQueryable source)
		{
			// Same walk as GetTagLiterals, but throws on the first TagWith call whose text
			// argument is not a constant string, instead of skipping it.
			var visitor = new TagWithTextVisitor();
			visitor.Visit(source.Expression);
			return visitor.Values;
		}

		/// <summary>A visitor allowing us to extract the tag with call site values from the query.</summary>
		internal class TagWithCallSiteVisitor : ExpressionVisitor
		{
			/// <summary>Gets or sets the values.</summary>
			/// <value>The values.</value>
			public List<TagWithCallSiteInfo> Values { get; set; } = new List<TagWithCallSiteInfo>();

			/// <summary>Visit a MethodCallExpression.</summary>
			/// <param name="node"></param>
			/// <returns>The expression after visit operation have been applied.</returns>
			protected override Expression VisitMethodCall(MethodCallExpression node)
			{
				// Matches on method name only, so any method named TagWithCallSite is treated as a
				// tag, whatever type declares it.
				if (node.Method.Name == "TagWithCallSite")
				{
					// Arguments[0] is the source query; the file path is expected as a constant at
					// index 1 and the line number at index 2.
					var info = node.Arguments[1] as ConstantExpression;
					if (info?.Value is string && node.Arguments.Count == 3)
					{
						var lineNumber = node.Arguments[2] as ConstantExpression;
						if (lineNumber?.Value is int)
						{
							Values.Add(new TagWithCallSiteInfo
							{
								FilePath = (string)info.Value,
								LineNumber = (int)lineNumber.Value
							});
							// Keeps visiting the inner calls so that earlier tags further down the
							// chain are also collected.
							return base.VisitMethodCall(node);
						}
					}

					// Reached when the path or line is not a constant, for example a captured
					// variable, or the argument count differs from three.
					throw new Exception("Oops! The 'TagWithCallSite' expression format is not currently supported.");
				}
				return base.VisitMethodCall(node);
			}
		}


		/// <summary>A visitor allowing us to extract the tag with values from the query.</summary>
		internal class TagWithVisitor : ExpressionVisitor
		{
			/// <summary>Gets or sets the values.</summary>
			/// <value>The values.</value>
			public List<string> Values { get; set; } = new List<string>();

			/// <summary>Gets or sets a flag of this visitor.</summary>
			public bool IsActive { get; set; }

			/// <summary>Visit a MethodCallExpression.</summary>
			/// <param name="node"></param>
			/// <returns>The expression after visit operation have been applied.</returns>
			protected override Expression VisitMethodCall(MethodCallExpression node)
			{
				if (node.Method.Name == "TagWith")
				{
					var info = node.Arguments[1] as ConstantExpression;
					// A tag built from a variable or expression arrives as a non-constant node and
					// fails this check, so it is silently dropped here.
					if (info?.Value is string && node.Arguments.Count == 2)
					{
						Values.Add((string)info.Value);
					}
				}
				return base.VisitMethodCall(node);
			}
		}

		/// <summary>A visitor allowing us to extract the tag with values from the query, failing on unsupported formats.</summary>
		internal class TagWithTextVisitor : ExpressionVisitor
		{
			/// <summary>Gets or sets the values.</summary>
			/// <value>The values.</value>
			public List<string> Values { get; set; } = new List<string>();

			/// <summary>Visit a MethodCallExpression.</summary>
			/// <param name="node"></param>
			/// <returns>The expression after visit operation have been applied.</returns>
			protected override Expression VisitMethodCall(MethodCallExpression node)
			{
				if (node.Method.Name == "TagWith")
				{
					var info = node.Arguments[1] as ConstantExpression;
					if (info?.Value is string && node.Arguments.Count == 2)
					{
						Values.Add((string)info.Value);
						return base.VisitMethodCall(node);
					}

					throw new Exception("Oops! The 'TagWith' expression format is not currently supported.");
				}
				return base.VisitMethodCall(node);
			}
		}
		#endregion
	}
}
