internal static partial class ConstantFolder
{
  [global::System.Serializable]
  private sealed partial class DelegateCache2
  {
    /// <summary>
    /// Single shared instance whose methods serve as delegate targets; HasBlockBodyStatements binds
    /// CachedPredicate to this object, not to whatever instance the call came through.
    /// </summary>
    internal static readonly DelegateCache2 Instance = new DelegateCache2();

    /// <summary>
    /// Starts out null and is filled lazily by HasBlockBodyStatements the first time it runs, so
    /// later calls reuse one delegate instead of allocating a new one each time.
    /// </summary>
    internal static global::System.Func<global::Z.Expressions.CodeAnalysis.SyntaxNode, bool> CachedPredicate;

    /// <summary>
    /// True only when the method is named exactly "Cast" (ordinal, case-sensitive) and takes one
    /// parameter; for example, a static Cast with a single source parameter passes, while a Cast
    /// with two parameters fails.
    /// </summary>
    internal bool IsSingleArgumentCast(global::System.Reflection.MethodInfo method)
    {
      int flag; if (method.Name == "Cast") flag = 0; else flag = 1;
      
      // Because && short-circuits, GetParameters is only called once the name has matched, which
      // avoids building parameter arrays for every other method.
      return flag == 0 && global::System.Linq.Enumerable.Count<global::System.Reflection.ParameterInfo>(method.GetParameters()) == 1;
    }

    /// <summary>
    /// Compares only the NodeType tag, so any ConstantExpression passes whatever its Type or Value,
    /// including a constant null.
    /// </summary>
    internal bool IsConstantNode(global::System.Linq.Expressions.Expression expression)
    {
      return expression.NodeType == global::System.Linq.Expressions.ExpressionType.Constant;
    }

    /// <summary>
    /// Return-kind gotos are told apart from break, continue and plain goto, which share the same
    /// GotoExpression class but have a different Kind.
    /// </summary>
    internal bool IsReturnGoto(global::System.Linq.Expressions.Expression expression)
    {
      int flag; if (expression is global::System.Linq.Expressions.GotoExpression) flag = 0; else flag = 1;
      
      // The cast only runs after the type test succeeds, so a node of any other class gives false
      // instead of an InvalidCastException.
      return flag == 0 && ((global::System.Linq.Expressions.GotoExpression)expression).Kind == global::System.Linq.Expressions.GotoExpressionKind.Return;
    }

    /// <summary>
    /// Matches only the open ICollection&lt;&gt; interface itself; for example,
    /// ICollection&lt;int&gt; gives true, but List&lt;int&gt; gives false because its generic
    /// definition is List&lt;&gt;, not the interface.
    /// </summary>
    internal bool IsCollectionInterface(global::System.Type type)
    {
      int flag; if (type.IsGenericType) flag = 0; else flag = 1;
      
      // IsGenericType has to be tested first: GetGenericTypeDefinition throws
      // InvalidOperationException on a non-generic type such as string.
      return flag == 0 && type.GetGenericTypeDefinition() == typeof(global::System.Collections.Generic.ICollection<>);
    }

    /// <summary>
    /// Applies the same test as IsCollectionInterface: the generic-type check comes first, then the
    /// definition is compared with ICollection&lt;&gt;.
    /// </summary>
    internal bool IsCollectionInterfaceType(global::System.Type type)
    {
      int flag; if (type.IsGenericType) flag = 0; else flag = 1;
      
      return flag == 0 && type.GetGenericTypeDefinition() == typeof(global::System.Collections.Generic.ICollection<>);
    }

    /// <summary>
    /// Returns true only for a BodyExpression node whose Body and Body.Nodes are both non-null and
    /// where at least one entry in Nodes is a CommaContainer. A null at any step, or an empty Nodes,
    /// gives false, so callers need no null checks of their own.
    /// </summary>
    internal bool HasBlockBodyStatements(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      int isBody; if (node.Kind == global::Z.Expressions.CodeAnalysis.SyntaxKind.BodyExpression) isBody = 0; else isBody = 1;
      
      if (isBody == 0)
      {
        int hasBody; if (node.Body != null) hasBody = 0; else hasBody = 1;
        
        if (hasBody == 0)
        {
          int hasStatements; if (node.Body.Nodes != null) hasStatements = 0; else hasStatements = 1;
          
          if (hasStatements == 0)
          {
            // From this point Body and Body.Nodes are known to be non-null, so the list can be
            // handed to Enumerable.Any.
            System.Collections.Generic.List<global::Z.Expressions.CodeAnalysis.SyntaxNode> statements = node.Body.Nodes;
            
            System.Func<global::Z.Expressions.CodeAnalysis.SyntaxNode, bool> predicate = CachedPredicate;
            
            // isMissing is 0 only on the first use, while the static cache is still empty.
            int isMissing; if (predicate == null) isMissing = 0; else isMissing = 1;
            
            if (isMissing == 0)
            {
              // Bound to Instance rather than this, so the cached delegate stays the same
              // whichever DelegateCache2 object fills the cache.
              predicate = new global::System.Func<global::Z.Expressions.CodeAnalysis.SyntaxNode, bool>(Instance.IsCommaContainer);
              
              CachedPredicate = predicate;
            }
            
            // Any stops at the first CommaContainer it finds; for example, Nodes of [Identifier,
            // CommaContainer, Literal] returns true after checking two entries.
            return global::System.Linq.Enumerable.Any<global::Z.Expressions.CodeAnalysis.SyntaxNode>(statements, predicate);
          }
        }
      }
      
      return false;
    }

    /// <summary>
    /// Only the Kind tag is checked; the node's children and token are not inspected.
    /// </summary>
    internal bool IsCommaContainer(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return node.Kind == global::Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer;
    }

    internal bool IsCommaContainerNode(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return node.Kind == global::Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer;
    }

    /// <summary>
    /// Ordinal, case-sensitive match on the name alone, so every overload named Add passes and
    /// callers have to filter by parameters themselves; "add" does not match.
    /// </summary>
    internal bool IsAddMethod(global::System.Reflection.MethodInfo method)
    {
      return method.Name.Equals("Add");
    }

    /// <summary>
    /// Tests the node kind only, like IsConstantNode; the constant's Type is not checked.
    /// </summary>
    internal bool IsConstantExpression2(global::System.Linq.Expressions.Expression expression)
    {
      return expression.NodeType == global::System.Linq.Expressions.ExpressionType.Constant;
    }

    internal bool IsAddMethodInfo(global::System.Reflection.MethodInfo method)
    {
      return method.Name.Equals("Add");
    }

    /// <summary>
    /// Reads parameter.Value.Type directly, so a ParameterExpressionInfo whose Value is null throws
    /// instead of returning false.
    /// </summary>
    internal bool IsObjectParameter(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value.Type == typeof(object);
    }

    /// <summary>
    /// Returns the stored expression unchanged, so a Select over parameter infos yields their
    /// expressions in the same order.
    /// </summary>
    internal global::System.Linq.Expressions.Expression GetParameterValue(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value;
    }

    /// <summary>
    /// Lifts any expression to static type object so the results can go into an object-typed slot,
    /// such as an object array or an object argument.
    /// </summary>
    internal global::System.Linq.Expressions.Expression ConvertToObject(global::System.Linq.Expressions.Expression expression)
    {
      // Expressions already typed object pass through untouched, which avoids stacking a redundant
      // Convert node on top of them.
      int flag; if (expression.Type != typeof(object)) flag = 0; else flag = 1;
      
      // For a value type this Convert boxes; for example, an int-typed expression becomes
      // Convert(expr, object), while a string-typed one only gets a reference conversion.
      if (flag == 0)
        return global::System.Linq.Expressions.Expression.Convert(expression, typeof(object));

      return expression;
    }

    /// <summary>
    /// The exact opposite of IsVoidMethod2: any method whose ReturnType is not typeof(void) counts,
    /// including ones returning object or Task.
    /// </summary>
    internal bool HasReturnValue(global::System.Reflection.MethodInfo method)
    {
      return method.ReturnType != typeof(void);
    }

    internal bool IsVoidMethod2(global::System.Reflection.MethodInfo method)
    {
      return method.ReturnType == typeof(void);
    }

    /// <summary>
    /// Produces text for messages: a non-null value gives its runtime type's namespace-qualified
    /// name, for example 5 gives "System.Int32", while null gives the literal text "null" instead
    /// of throwing.
    /// </summary>
    internal string GetRuntimeTypeName(object value)
    {
      // The runtime type is used, not a declared one, so a string passed as object still reports
      // "System.String".
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    internal string GetObjectTypeName(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    internal string GetValueTypeName(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    internal string GetInstanceTypeName(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    internal string GetTypeNameText(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    internal string GetTypeFullName(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    /// <summary>
    /// Returns the declared parameter type; for ref and out parameters this is the by-ref type,
    /// whose name ends in "&amp;".
    /// </summary>
    internal global::System.Type GetParameterType(global::System.Reflection.ParameterInfo parameter)
    {
      return parameter.ParameterType;
    }

    /// <summary>
    /// The test is exact type inequality, so long, short and even int? (Nullable&lt;int&gt;) all
    /// count as not int.
    /// </summary>
    internal bool IsNotIntExpression(global::System.Linq.Expressions.Expression expression)
    {
      return expression.Type != typeof(int);
    }

    /// <summary>
    /// Same object-type test as IsObjectParameter; an expression whose static type derives from
    /// object but is not object itself, such as string, gives false.
    /// </summary>
    internal bool IsObjectParameterInfo(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value.Type == typeof(object);
    }

    internal global::System.Linq.Expressions.Expression GetParameterExpression(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value;
    }

    /// <summary>
    /// Adds a Convert to object only when one is needed; an already object-typed expression comes
    /// back as the same instance.
    /// </summary>
    internal global::System.Linq.Expressions.Expression ConvertToObjectExpression(global::System.Linq.Expressions.Expression expression)
    {
      int flag; if (expression.Type != typeof(object)) flag = 0; else flag = 1;
      
      if (flag == 0)
        return global::System.Linq.Expressions.Expression.Convert(expression, typeof(object));

      return expression;
    }

    internal global::System.Linq.Expressions.Expression GetValueExpression(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value;
    }

    /// <summary>
    /// Gives an object-typed expression in every case, either the input itself or a Convert
    /// wrapping it, so it can be passed on as an object argument.
    /// </summary>
    internal global::System.Linq.Expressions.Expression EnsureObjectType(global::System.Linq.Expressions.Expression expression)
    {
      int flag; if (expression.Type != typeof(object)) flag = 0; else flag = 1;
      
      if (flag == 0)
        return global::System.Linq.Expressions.Expression.Convert(expression, typeof(object));

      return expression;
    }

    /// <summary>
    /// The byte values in the inner dictionary are ignored here; only its MethodInfo keys are
    /// taken, with the dictionary used as a set of methods.
    /// </summary>
    internal System.Collections.Generic.ICollection<global::System.Reflection.MethodInfo> GetMethodKeys(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<global::System.Reflection.MethodInfo, byte>> pair)
    {
      return pair.Value.Keys;
    }

    /// <summary>
    /// Returns the same collection instance, only retyped as IEnumerable, so LINQ operators can be
    /// chained on it.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<global::System.Reflection.MethodInfo> AsEnumerable(System.Collections.Generic.ICollection<global::System.Reflection.MethodInfo> methods)
    {
      return methods;
    }

    internal global::System.Linq.Expressions.Expression GetValueExpressionInfo(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value;
    }

    /// <summary>
    /// For example, a bool expression becomes Convert(expr, object), a boxed bool at run time; an
    /// object expression is returned as is.
    /// </summary>
    internal global::System.Linq.Expressions.Expression EnsureObjectTypeExpression(global::System.Linq.Expressions.Expression expression)
    {
      int flag; if (expression.Type != typeof(object)) flag = 0; else flag = 1;
      
      if (flag == 0)
        return global::System.Linq.Expressions.Expression.Convert(expression, typeof(object));

      return expression;
    }

    /// <summary>
    /// Reads IsOptional from the wrapped MethodParameter, so it reports what the reflected
    /// parameter declares, not whether the caller supplied an argument.
    /// </summary>
    internal bool IsOptionalParameter(global::Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
    {
      return parameter.MethodParameter.IsOptional;
    }

    internal global::System.Linq.Expressions.Expression GetParameterValueExpression(global::Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo parameter)
    {
      return parameter.Value;
    }

    /// <summary>
    /// Counts parameters only, with no check of their types; a constructor taking one argument of
    /// any type passes.
    /// </summary>
    internal bool HasSingleParameter(global::System.Reflection.ConstructorInfo constructor)
    {
      return constructor.GetParameters().Length == 1;
    }
  }

  /// <summary>
  /// The type argument T is not used in any member; because each closed generic type gets its own
  /// statics, every T gets a separate Instance and NameSelector.
  /// </summary>
  [global::System.Serializable]
  private sealed class TypeNameSelector<T>
  {
    /// <summary>
    /// Filled by the static constructor before the first access, so reading it never sees null.
    /// </summary>
    public static readonly global::ConstantFolder.TypeNameSelector<T> Instance;

    /// <summary>
    /// A static slot per closed TypeNameSelector&lt;T&gt;, holding a function from object to
    /// string; it starts out null.
    /// </summary>
    public static global::System.Func<object, string> NameSelector;

    public TypeNameSelector()
    {
    }

    /// <summary>
    /// Returns the value's runtime FullName, or the literal "null" for a null value; for example, a
    /// List&lt;int&gt; gives its full generic name, with the type argument in brackets.
    /// </summary>
    internal string GetTypeName(object value)
    {
      int flag; if (value != null) flag = 0; else flag = 1;
      
      if (flag == 0)
        return value.GetType().FullName;

      return "null";
    }

    /// <summary>
    /// The runtime runs this once per closed type, before any static member is first used, which is
    /// what makes Instance ready.
    /// </summary>
    static TypeNameSelector()
    {
      Instance = new global::ConstantFolder.TypeNameSelector<T>();

    }
  }

  /// <summary>
  /// Holds the syntax node and string comparison that its predicates close over; both Node and
  /// Comparison have to be assigned before any predicate runs, or Node.Token throws.
  /// </summary>
  private sealed class MemberLookupContext
  {
    public global::Z.Expressions.CodeAnalysis.SyntaxNode Node;

    /// <summary>
    /// Left unset, this is 0, which is StringComparison.CurrentCulture, so the …Matches predicates
    /// would compare culture-sensitively.
    /// </summary>
    public System.StringComparison Comparison;

    public MemberLookupContext()
    {
    }

    /// <summary>
    /// The …Equals predicates pass no StringComparison and so match case-sensitively; the paired
    /// …Matches predicates use Comparison instead, for example to let "count" match Count.
    /// </summary>
    internal bool PropertyNameEquals(global::System.Reflection.PropertyInfo property)
    {
      return property.Name.Equals(Node.Token.Value);
    }

    /// <summary>
    /// With Comparison set to OrdinalIgnoreCase, a token "name" matches a property called Name;
    /// with Ordinal it does not.
    /// </summary>
    internal bool PropertyNameMatches(global::System.Reflection.PropertyInfo property)
    {
      return property.Name.Equals(Node.Token.Value, Comparison);
    }

    internal bool FieldNameEquals(global::System.Reflection.FieldInfo field)
    {
      return field.Name.Equals(Node.Token.Value);
    }

    internal bool FieldNameMatches(global::System.Reflection.FieldInfo field)
    {
      return field.Name.Equals(Node.Token.Value, Comparison);
    }

    internal bool EventNameEquals(global::System.Reflection.EventInfo eventInfo)
    {
      return eventInfo.Name.Equals(Node.Token.Value);
    }

    internal bool EventNameMatches(global::System.Reflection.EventInfo eventInfo)
    {
      return eventInfo.Name.Equals(Node.Token.Value, Comparison);
    }

    /// <summary>
    /// Type.Name leaves out the namespace and keeps any generic arity suffix, so a token "List"
    /// does not match List&lt;int&gt;, whose Name is "List`1".
    /// </summary>
    internal bool TypeNameEquals(global::System.Type type)
    {
      return type.Name.Equals(Node.Token.Value);
    }

    /// <summary>
    /// Same rules as TypeNameEquals, but the comparison mode is taken from Comparison; ignoring
    /// case still does not remove the "`1" arity suffix.
    /// </summary>
    internal bool TypeNameMatches(global::System.Type type)
    {
      return type.Name.Equals(Node.Token.Value, Comparison);
    }
  }

  /// <summary>
  /// Carries the scope and the current node for the expressions built through it; Node is used only
  /// to report operands that are missing.
  /// </summary>
  private sealed class CompileContext
  {
    public global::Z.Expressions.CodeCompiler.CSharp.ExpressionScope Scope;

    public global::Z.Expressions.CodeAnalysis.SyntaxNode Node;

    public CompileContext()
    {
    }

    /// <summary>
    /// Passes Scope and true through to ResolveTypeWithLeft, so the resolved type depends on the
    /// scope that was captured when the context was filled.
    /// </summary>
    internal global::System.Type ResolveType(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.ResolveTypeWithLeft(Scope, node, true);
    }

    /// <summary>
    /// Turns both operands into double-typed expressions and builds a static call to CompareMethod
    /// on them; CompareMethod has to take two double parameters, or Expression.Call throws
    /// ArgumentException.
    /// </summary>
    internal global::System.Linq.Expressions.Expression BuildDoubleCall(global::System.Linq.Expressions.Expression left, global::System.Linq.Expressions.Expression right)
    {
      // Both checks run before either operand's Type is read below.
      global::ErrorMessages.RequireNonNullExpression(left, Node);
      global::ErrorMessages.RequireNonNullExpression(right, Node);
      
      int leftFlag;

      // Only operands that are not already double are wrapped; for example, an int left and a
      // double right give Convert(left, double) while right stays unchanged.
      if (left.Type != typeof(double)) leftFlag = 0; else leftFlag = 1;
      
      if (leftFlag == 0)
        left = global::System.Linq.Expressions.Expression.Convert(left, typeof(double));

      int rightFlag;

      if (right.Type != typeof(double)) rightFlag = 0; else rightFlag = 1;
      
      if (rightFlag == 0)
        right = global::System.Linq.Expressions.Expression.Convert(right, typeof(double));

      // The call has no instance argument, so CompareMethod has to be a static method.
      return global::System.Linq.Expressions.Expression.Call(global::ConstantFolder.CompareMethod, left, right);
    }
  }

  /// <summary>
  /// Captures the scope so BuildBody can be used as a per-node callback; Scope has to be set before
  /// use.
  /// </summary>
  private sealed class SwitchContext
  {
    public global::Z.Expressions.CodeCompiler.CSharp.ExpressionScope Scope;

    public global::System.Func<global::Z.Expressions.CodeAnalysis.SyntaxNode, global::System.Linq.Expressions.Expression> Selector;

    public SwitchContext()
    {
    }

    /// <summary>
    /// This builds from node.Body, not from node itself, with the same null and false arguments that
    /// ExpressionContext uses.
    /// </summary>
    internal global::System.Linq.Expressions.Expression BuildBody(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.BuildExpression(Scope, node.Body, null, false);
    }
  }

  /// <summary>
  /// Holds only the scope, so its three builder methods can serve as node-to-expression delegates;
  /// they all make the same BuildExpression call with null and false.
  /// </summary>
  private sealed class ExpressionContext
  {
    public global::Z.Expressions.CodeCompiler.CSharp.ExpressionScope Scope;

    public ExpressionContext()
    {
    }

    /// <summary>
    /// Builds with the captured Scope; if Scope was never assigned, null is passed through to
    /// BuildExpression.
    /// </summary>
    internal global::System.Linq.Expressions.Expression BuildNode(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.BuildExpression(Scope, node, null, false);
    }

    internal global::System.Linq.Expressions.Expression BuildChildNode(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.BuildExpression(Scope, node, null, false);
    }

    internal global::System.Linq.Expressions.Expression BuildOperandNode(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.BuildExpression(Scope, node, null, false);
    }
  }

  /// <summary>
  /// The state for one target type: IsNotTargetType compares against TargetType, which has to be
  /// set first, and Predicate stores a delegate over expressions.
  /// </summary>
  private sealed class ListInitState
  {
    public System.Type TargetType;

    public global::System.Func<global::System.Linq.Expressions.Expression, bool> Predicate;

    public ListInitState()
    {
    }

    /// <summary>
    /// Exact Type inequality: with TargetType object, an expression typed string counts as not the
    /// target type even though it is assignable to object.
    /// </summary>
    internal bool IsNotTargetType(global::System.Linq.Expressions.Expression expression)
    {
      return expression.Type != TargetType;
    }
  }

  /// <summary>
  /// Gathers built element expressions; both Items and Builder have to be assigned before
  /// AddBuiltExpression is called.
  /// </summary>
  private sealed class ArrayInitState
  {
    public global::System.Collections.Generic.List<global::System.Linq.Expressions.Expression> Items;

    public global::ConstantFolder.ExpressionContext Builder;

    public ArrayInitState()
    {
    }

    /// <summary>
    /// Appends in call order, so feeding the element nodes in source order keeps the array elements
    /// in that order too.
    /// </summary>
    internal void AddBuiltExpression(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      Items.Add(global::ConstantFolder.BuildExpression(Builder.Scope, node, null, false));
    }
  }

  /// <summary>
  /// ElementType is the type of the value to be added in one call, and it has to be set before the
  /// filter runs.
  /// </summary>
  private sealed class CollectionMethodFilter
  {
    public global::System.Type ElementType;

    public CollectionMethodFilter()
    {
    }

    /// <summary>
    /// For example, List&lt;int&gt;.AddRange(IEnumerable&lt;int&gt;) passes with ElementType int[],
    /// since IEnumerable&lt;int&gt; is assignable from int[], but fails with ElementType int.
    /// </summary>
    internal bool IsAddRangeMethod(global::System.Reflection.MethodInfo method)
    {
      int flag; if (method.Name == "AddRange") flag = 0; else flag = 1;
      
      // The && chain checks that there is exactly one parameter before indexing [0], so a
      // parameterless AddRange cannot cause an IndexOutOfRangeException.
      return flag == 0 && global::System.Linq.Enumerable.Count<global::System.Reflection.ParameterInfo>(method.GetParameters()) == 1 && method.GetParameters()[0].ParameterType.IsAssignableFrom(ElementType);
    }
  }

  /// <summary>
  /// The type parameter T0 does not appear in any member; Arguments has to be assigned before
  /// AddArgument is called.
  /// </summary>
  private sealed class ArgumentInfoCollector<T0>
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public ArgumentInfoCollector()
    {
    }

    /// <summary>
    /// The argument value is not read; each call appends one unnamed CSharpArgumentInfo with no
    /// flags, so the list ends up with one entry per argument, in order.
    /// </summary>
    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Carries the name that EqualsIgnoreCase compares against.
  /// </summary>
  private sealed class MemberLookup
  {
    public string Name;

    public MemberLookup()
    {
    }

    /// <summary>
    /// OrdinalIgnoreCase compares characters without culture rules, so "count" equals "Count"; a
    /// null Name gives false, while a null value throws because Equals is called on it.
    /// </summary>
    internal bool EqualsIgnoreCase(string value)
    {
      return value.Equals(Name, global::System.StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// Provides an exact, case-sensitive filter on method names.
  /// </summary>
  private sealed class ExactMethodNameFilter
  {
    public string Name;

    public ExactMethodNameFilter()
    {
    }

    /// <summary>
    /// The string == operator is ordinal and case-sensitive and accepts null on either side;
    /// "tostring" does not match ToString.
    /// </summary>
    internal bool NameMatches(global::System.Reflection.MethodInfo method)
    {
      return method.Name == Name;
    }
  }

  /// <summary>
  /// Collects binder argument infos; the list has to be created and assigned before the first
  /// AddArgument.
  /// </summary>
  private sealed class DynamicArgumentList
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public DynamicArgumentList()
    {
    }

    /// <summary>
    /// Without UseCompileTimeType in the flags, the runtime binder takes each argument's run-time
    /// type, and the null name marks the argument as positional.
    /// </summary>
    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Collects one CSharpArgumentInfo per AddArgument call into the assigned Arguments list.
  /// </summary>
  private sealed class DynamicArgumentCollector
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public DynamicArgumentCollector()
    {
    }

    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Appends an unnamed, flag-free argument info for every call; the argument passed in is ignored.
  /// </summary>
  private sealed class DynamicArgumentAppender
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public DynamicArgumentAppender()
    {
    }

    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Builds the same kind of positional, flag-free argument info list.
  /// </summary>
  private sealed class ArgumentInfoList2
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public ArgumentInfoList2()
    {
    }

    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Each AddArgument call adds exactly one entry, so the list's Count matches the number of
  /// arguments passed through.
  /// </summary>
  private sealed class ArgumentInfoList
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public ArgumentInfoList()
    {
    }

    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Holds the argument array that indexer candidates are matched against; Arguments has to be set,
  /// or Length throws.
  /// </summary>
  private sealed class ArgumentBag
  {
    public object[] Arguments;

    public ArgumentBag()
    {
    }

    /// <summary>
    /// Matches on arity only, not on types; an ordinary property has no index parameters, so it
    /// passes exactly when Arguments is empty.
    /// </summary>
    internal bool HasMatchingIndexCount(global::System.Reflection.PropertyInfo property)
    {
      return property.GetIndexParameters().Length == Arguments.Length;
    }
  }

  /// <summary>
  /// Arguments has to be assigned first; each AddArgument appends a no-flag, no-name argument info.
  /// </summary>
  private sealed class BinderArgumentList
  {
    public System.Collections.Generic.List<global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo> Arguments;

    public BinderArgumentList()
    {
    }

    internal void AddArgument(object argument)
    {
      Arguments.Add(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null));
    }
  }

  /// <summary>
  /// Gives an ordinal, case-sensitive test of a method's name against Name.
  /// </summary>
  private sealed class MethodNameFilter
  {
    public string Name;

    public MethodNameFilter()
    {
    }

    /// <summary>
    /// The static string.Equals accepts null on either side, so an unset Name matches nothing
    /// instead of throwing.
    /// </summary>
    internal bool NameEquals(global::System.Reflection.MethodInfo method)
    {
      return string.Equals(method.Name, Name);
    }
  }

  /// <summary>
  /// Shares the scope and the method name with ExtensionSearch, which reads Name through its
  /// Resolver field.
  /// </summary>
  private sealed class CallContext
  {
    public global::Z.Expressions.CodeCompiler.CSharp.ExpressionScope Scope;

    public string Name;

    public CallContext()
    {
    }

    /// <summary>
    /// Resolves with the captured Scope and true, the same call that CompileContext.ResolveType
    /// makes.
    /// </summary>
    internal global::System.Type ResolveType(global::Z.Expressions.CodeAnalysis.SyntaxNode node)
    {
      return global::ConstantFolder.ResolveTypeWithLeft(Scope, node, true);
    }
  }

  /// <summary>
  /// Matches dictionary entries keyed by method name against Resolver.Name; Resolver has to be set,
  /// and Comparison decides whether case counts.
  /// </summary>
  private sealed class ExtensionSearch
  {
    public global::System.StringComparison Comparison;

    public global::ConstantFolder.CallContext Resolver;

    public ExtensionSearch()
    {
    }

    /// <summary>
    /// With Comparison set to OrdinalIgnoreCase, a key "where" matches a Resolver.Name of "Where";
    /// with Ordinal it does not.
    /// </summary>
    internal bool KeyMatches(System.Collections.Generic.KeyValuePair<string, global::System.Collections.Concurrent.ConcurrentDictionary<global::System.Reflection.MethodInfo, byte>> pair)
    {
      return string.Equals(pair.Key, Resolver.Name, Comparison);
    }
  }

  /// <summary>
  /// Static delegate slots that all start out null: 34 take two operand expressions and return one,
  /// 2 take an expression and a target Type, and 8 take a single operand.
  /// </summary>
  private static class OperatorDelegateCache
  {
    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation01;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation02;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation03;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation04;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation05;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation06;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation07;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation08;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation09;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation10;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation11;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation12;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation13;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation14;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation15;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation16;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation17;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation18;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation19;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation20;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation21;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation22;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation23;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation24;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation25;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation26;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation27;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation28;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation29;

    /// <summary>
    /// These two take an expression and a target Type rather than a second operand.
    /// </summary>
    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Type, global::System.Linq.Expressions.Expression> ConvertOperation1;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Type, global::System.Linq.Expressions.Expression> ConvertOperation2;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation30;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation31;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation32;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation33;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> BinaryOperation34;

    /// <summary>
    /// The eight unary slots each map one operand expression to one result expression.
    /// </summary>
    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation1;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation2;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation3;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation4;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation5;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation6;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation7;

    public static global::System.Func<global::System.Linq.Expressions.Expression, global::System.Linq.Expressions.Expression> UnaryOperation8;
  }
}
