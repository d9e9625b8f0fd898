/// <summary>
/// Compiles delegates that read, write or call members of objects passed as object. Each one builds
/// a LINQ expression tree that casts the instance to a given runtime type, walks a chain of
/// properties, fields, dictionary keys or indexers, and compiles the result. Chains come from a
/// ColumnPathParser through ApplyPathAccessors, from a MemberInfo array, or from a dotted string
/// through ApplyPathSegments. Getters and setters look in the shared
/// BulkOperationManager.ValueConverters map, keyed by the final member's type, so a registered
/// IBulkValueConverter turns member values into provider values on read and back on write. The
/// object-typed entry points forward to their generic versions with T0 = object, and every call
/// compiles a new delegate.
/// </summary>
internal static class ExpressionAccessors
{
	// Methods
	public static System.Func<object, object> CreateObjectGetter(System.Type type, ColumnPathParser path)
	{
		return ExpressionAccessors.CreateTypedGetter<object>(type, path);
	}
	public static System.Func<object, object> CreateMemberGetter(System.Type type, params System.Reflection.MemberInfo[] members)
	{
		return ExpressionAccessors.CreateMemberGetter2<object>(type, members);
	}
	/// <summary>
	/// Builds obj =&gt; (T0)((type)obj).path, wrapping the member in converter.ConvertToProvider
	/// when ValueConverters has an entry for the type at the end of the path. The converter call
	/// takes and returns object, so with a converter the final cast to T0 starts from object;
	/// without one it starts from the member type, e.g. an int member read with T0 = object is
	/// boxed.
	/// </summary>
	public static System.Func<object, T0> CreateTypedGetter<T0>(System.Type type, ColumnPathParser path)
	{
		System.Linq.Expressions.ParameterExpression param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");

		System.Linq.Expressions.Expression parameter = param;
		// Casting first makes the path's member names resolve against the caller's type instead of
		// object; an instance of another type throws InvalidCastException when the delegate runs.
		parameter = System.Linq.Expressions.Expression.Convert(parameter, type);
		parameter = ExpressionAccessors.ApplyPathAccessors(parameter, path);

		if (GarbeNia.BulkOperationManager.ValueConverters != null)
		{
			GarbeNia.IBulkValueConverter converter;
			// The lookup uses the type reached after the whole path, not the declaring type; a
			// dictionary step yields object, so only a converter registered for object applies
			// there.
			if (GarbeNia.BulkOperationManager.ValueConverters.TryGetValue(parameter.Type, out converter))
			{
				var method = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertToProvider");
				// The converter is embedded as a constant, so the instance found now serves every
				// later call even if the map changes afterwards.
				parameter = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(converter), method, System.Linq.Expressions.Expression.Convert(parameter, typeof(object)));
			}
		}

		parameter = System.Linq.Expressions.Expression.Convert(parameter, typeof(T0));

		return System.Linq.Expressions.Expression.Lambda<System.Func<object, T0>>(parameter, param).Compile();
	}

	/// <summary>
	/// Same getter as CreateTypedGetter, but the chain is given as MemberInfo objects applied in
	/// order, e.g. {Order.Customer, Customer.Name} reads ((type)obj).Customer.Name. Any entry that
	/// is not a PropertyInfo is cast to FieldInfo, so another member kind throws
	/// InvalidCastException while building.
	/// </summary>
	public static System.Func<object, T0> CreateMemberGetter2<T0>(System.Type type, params System.Reflection.MemberInfo[] members)
	{
		// An empty array is rejected before any expression is built.
		if (members.Length <= 0)
		{
			throw new System.InvalidOperationException("Atleast one members must be declared.");
		}
		var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
		System.Linq.Expressions.Expression parameter = param;
		parameter = System.Linq.Expressions.Expression.Convert(parameter, type);

		for (var index = 0; index < members.Length; index++)
		{
			var member = members[index];
			parameter = member is System.Reflection.PropertyInfo ? System.Linq.Expressions.Expression.Property(parameter, (System.Reflection.PropertyInfo)member) : System.Linq.Expressions.Expression.Field(parameter, (System.Reflection.FieldInfo)member);
		}

		if (GarbeNia.BulkOperationManager.ValueConverters != null)
		{
			GarbeNia.IBulkValueConverter converter;
			if (GarbeNia.BulkOperationManager.ValueConverters.TryGetValue(parameter.Type, out converter))
			{
				var method = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertToProvider");
				parameter = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(converter), method, System.Linq.Expressions.Expression.Convert(parameter, typeof(object)));
			}
		}

		parameter = System.Linq.Expressions.Expression.Convert(parameter, typeof(T0));
		return System.Linq.Expressions.Expression.Lambda<System.Func<object, T0>>(parameter, param).Compile();
	}

	public static System.Action<object, object> CreateObjectSetter(System.Type type, ColumnPathParser path)
	{
		return ExpressionAccessors.CreateTypedSetter<object>(type, path);
	}

	public static System.Action<object, object> CreateMemberSetter(System.Type type, params System.Reflection.MemberInfo[] members)
	{
		return ExpressionAccessors.CreateMemberSetter2<object>(type, members);
	}

	/// <summary>
	/// Builds (obj, value) =&gt; ((type)obj).path = value, converting value when T0 differs from
	/// the member type. A converter registered for the member type turns value into the member type
	/// through ConvertFromProvider(memberType, value) and a cast. Without one, int, uint, long,
	/// ulong and their nullable forms go through the matching Convert.ToXxx(object) overload, and
	/// every other type gets a plain cast.
	/// </summary>
	public static System.Action<object, T0> CreateTypedSetter<T0>(System.Type type, ColumnPathParser path)
	{
		var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
		var value = System.Linq.Expressions.Expression.Parameter(typeof(T0), "value");

		System.Linq.Expressions.Expression right = value;

		System.Linq.Expressions.Expression left = param;
		left = System.Linq.Expressions.Expression.Convert(left, type);
		// left stays the bare member access until the final Assign; its Type is the member type
		// every branch below compares against.
		left = ExpressionAccessors.ApplyPathAccessors(left, path);

		// When T0 equals the member type, no conversion is built and right stays value.
		if (typeof(T0) != left.Type)
		{
			if (GarbeNia.BulkOperationManager.ValueConverters != null)
			{
				GarbeNia.IBulkValueConverter converter;
				// A converter takes precedence over the integer coercions; the same integer
				// branches repeat below for when no converter map is set.
				if (GarbeNia.BulkOperationManager.ValueConverters.TryGetValue(left.Type, out converter))
				{
					var method = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertFromProvider");
					right = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(converter), method, System.Linq.Expressions.Expression.Constant(left.Type), right), left.Type);
				}
				else if (left.Type == typeof(System.Int32))
				{
					// Convert.ToInt32(object) accepts any IConvertible, so a boxed long 5 or the
					// string "5" both store 5, and a null value gives 0.
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.Int32?))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.UInt32))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt32", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.UInt32?))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt32", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.Int64))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt64", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.Int64?))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt64", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.UInt64))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt64", new System.Type[] { typeof(object) }), right);
				}
				else if (left.Type == typeof(System.UInt64?))
				{
					right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt64", new System.Type[] { typeof(object) }), right);
				}
				else
				{
					// Other types get a cast, which for T0 = object unboxes or downcasts and
					// throws at run time when the value has another type.
					right = System.Linq.Expressions.Expression.Convert(value, left.Type);
				}
			}
			else if (left.Type == typeof(System.Int32))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.Int32?))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt32", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.UInt32))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt32", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.UInt32?))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt32", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.Int64))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt64", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.Int64?))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToInt64", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.UInt64))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt64", new System.Type[] { typeof(object) }), right);
			}
			else if (left.Type == typeof(System.UInt64?))
			{
				right = System.Linq.Expressions.Expression.Call(typeof(System.Convert).GetMethod("ToUInt64", new System.Type[] { typeof(object) }), right);
			}
			else
			{
				right = System.Linq.Expressions.Expression.Convert(value, left.Type);
			}
		}

		// Nullable integer targets take plain assignment: the
		// Convert.ToInt32/ToUInt32/ToInt64/ToUInt64 call built above yields the underlying
		// integer, which is converted to the nullable type. Every other mismatched target goes
		// through the null check below.
		if (typeof(T0) == left.Type || (left.Type == typeof(int?) || left.Type == typeof(uint?) || left.Type == typeof(long?) || left.Type == typeof(ulong?)))
		{
			// For an int? member the Convert call yields int, so right.Type differs and an extra
			// Convert lifts it to int?; a null value thus stores 0. When T0 equals the member
			// type, right is value itself and nothing is added.
			left = System.Linq.Expressions.Expression.Assign(left, right.Type == left.Type ? right : System.Linq.Expressions.Expression.Convert(right, left.Type));
		}
		else
		{
			// The null test is on value before any conversion, so null reaches the member by a
			// direct cast and never reaches ConvertFromProvider or a Convert.ToXxx call; e.g. null
			// for a string member stores null.
			var equal = System.Linq.Expressions.Expression.Equal(value, System.Linq.Expressions.Expression.Constant(null));
			var trueOutcome = System.Linq.Expressions.Expression.Assign(left, System.Linq.Expressions.Expression.Convert(value, left.Type));
			var falseOutcome = System.Linq.Expressions.Expression.Assign(left, System.Linq.Expressions.Expression.Convert(right, left.Type));
			left = System.Linq.Expressions.Expression.IfThenElse(equal, trueOutcome, falseOutcome);
		}

		return System.Linq.Expressions.Expression.Lambda<System.Action<object, T0>>(left, param, value).Compile();
	}

	/// <summary>
	/// Like CreateTypedSetter but with a MemberInfo chain and simpler conversion: a converter
	/// registered for the member type, else a plain cast of value. No integer coercion or null
	/// branch is built, so with T0 = object a boxed long written to an int member throws
	/// InvalidCastException when run.
	/// </summary>
	public static System.Action<object, T0> CreateMemberSetter2<T0>(System.Type type, params System.Reflection.MemberInfo[] members)
	{
		if (members.Length <= 0)
		{
			throw new System.InvalidOperationException("Atleast one members must be declared.");
		}
		var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
		var value = System.Linq.Expressions.Expression.Parameter(typeof(T0), "value");
		System.Linq.Expressions.Expression right = value;

		System.Linq.Expressions.Expression left = param;
		left = System.Linq.Expressions.Expression.Convert(left, type);

		for (var index = 0; index < members.Length; index++)
		{
			var member = members[index];
			left = member is System.Reflection.PropertyInfo ? System.Linq.Expressions.Expression.Property(left, (System.Reflection.PropertyInfo)member) : System.Linq.Expressions.Expression.Field(left, (System.Reflection.FieldInfo)member);
		}

		if (typeof(T0) != left.Type)
		{
			if (GarbeNia.BulkOperationManager.ValueConverters != null)
			{
				GarbeNia.IBulkValueConverter converter;
				if (GarbeNia.BulkOperationManager.ValueConverters.TryGetValue(left.Type, out converter))
				{
					var method = typeof(GarbeNia.IBulkValueConverter).GetMethod("ConvertFromProvider");
					right = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(converter), method, System.Linq.Expressions.Expression.Constant(left.Type), right), left.Type);
				}
				else
				{
					right = System.Linq.Expressions.Expression.Convert(value, left.Type);
				}
			}
			else
			{
				right = System.Linq.Expressions.Expression.Convert(value, left.Type);
			}
		}

		// Expression.Assign throws ArgumentException at build time when the last member is a
		// property without a setter.
		left = System.Linq.Expressions.Expression.Assign(left, right);
		return System.Linq.Expressions.Expression.Lambda<System.Action<object, T0>>(left, param, value).Compile();
	}

	/// <summary>
	/// Compiles (obj, params) =&gt; ((type)obj).Name((arguments[0])params[0]), taking the method
	/// name from the text before "(" in the first dot-separated segment. Only that segment,
	/// params[0] and arguments[0] are used, so "Add(x)" with arguments {typeof(int)} calls Add with
	/// the first array element unboxed to int.
	/// </summary>
	public static System.Func<object, object[], T0> CreateMethodInvoker<T0>(System.Type type, string functionName, params System.Type[] arguments)
	{
		if (string.IsNullOrEmpty(functionName))
		{
			throw new System.InvalidOperationException("Invalid path, at least one member must be declared");
		}
		var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
		var arr = System.Linq.Expressions.Expression.Parameter(typeof(object[]), "params");

		System.Linq.Expressions.Expression right = System.Linq.Expressions.Expression.Convert(param, type);

		var paths = functionName.Split('.');

		{
			var path = paths[0];
			var functionname = path.Substring(0, GarbeNia.Internal.CoreExtensions.IndexOf_InvariantCulture_Core(path, "("));
			var parameters = new System.Collections.Generic.List<System.Linq.Expressions.Expression>();

			var exp = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.ArrayIndex(arr, System.Linq.Expressions.Expression.Constant(0)), arguments[0]);

			parameters.Add(exp);

			// Expression.Call by name resolves the method from the name and argument types on the
			// cast type, throwing InvalidOperationException at build time when no single method
			// matches.
			right = System.Linq.Expressions.Expression.Call(right, functionname, null, parameters.ToArray());
		}

		// The result is cast only when T0 is not object; for T0 = object the call's own return
		// type is the body type.
		if (typeof(T0) != typeof(object))
		{
			return System.Linq.Expressions.Expression.Lambda<System.Func<object, object[], T0>>(System.Linq.Expressions.Expression.Convert(right, typeof(T0)), param, arr).Compile();
		}

		return System.Linq.Expressions.Expression.Lambda<System.Func<object, object[], T0>>(right, param, arr).Compile();
	}

	/// <summary>
	/// Compiles (obj, value) =&gt; ((type)obj).path = (memberType)value, with the dotted path
	/// resolved by ApplyPathSegments, e.g. "Address.City" writes into ((type)obj).Address.City.
	/// Unlike the other setters, no value converter or integer coercion is applied.
	/// </summary>
	public static System.Action<object, object> CreateMemberSetterFromPath(System.Type type, string functionName)
	{
		if (string.IsNullOrEmpty(functionName))
		{
			throw new System.InvalidOperationException("Invalid path, at least one member must be declared");
		}

		var param = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");

		System.Linq.Expressions.Expression left = System.Linq.Expressions.Expression.Convert(param, type);

		var paths = functionName.Split('.');

		left = ExpressionAccessors.ApplyPathSegments(left, paths);

		var value = System.Linq.Expressions.Expression.Parameter(typeof(object), "value");

		System.Linq.Expressions.Expression convert = System.Linq.Expressions.Expression.Convert(value, left.Type);

		return System.Linq.Expressions.Expression.Lambda<System.Action<object, object>>(System.Linq.Expressions.Expression.Assign(left, convert), param, value).Compile();
	}

	/// <summary>
	/// Applies each column of kind Property in order; columns of any other kind add nothing. When
	/// the current type implements IDictionary&lt;string, object&gt;, the column name becomes a key
	/// through the Item indexer instead of a member lookup, so the step is typed object and a
	/// missing key throws KeyNotFoundException when the delegate runs.
	/// </summary>
	public static System.Linq.Expressions.Expression ApplyPathAccessors(System.Linq.Expressions.Expression my, ColumnPathParser path)
	{
		foreach (var item in path.columns)
		{
			if (item.Kind == AccessorKind.Property)
			{
				if (typeof(System.Collections.Generic.IDictionary<string, object>).IsAssignableFrom(my.Type))
				{
					my = System.Linq.Expressions.Expression.Convert(my, typeof(System.Collections.Generic.IDictionary<string, object>));
					var c = System.Linq.Expressions.Expression.Constant(item.Name, typeof(string));
					my = System.Linq.Expressions.Expression.Property(my, "Item", c);
				}
				else
				{
					my = GarbeNia.Internal.Accessors.AccessorHelper.PropertyOrField(my, item.Name);
				}
			}
		}

		return my;
	}

	/// <summary>
	/// Walks dotted-path segments: one containing "[" becomes an indexer access, one containing "|"
	/// lists alternative member names, and any other name goes to AccessorHelper.PropertyOrField.
	/// </summary>
	public static System.Linq.Expressions.Expression ApplyPathSegments(System.Linq.Expressions.Expression my, string[] path)
	{
		foreach (var item in path)
		{
			if (item.Contains("["))
			{
				string indexerName = null;
				var index = 0;
				{
					// The first property with index parameters, public or not, counts as the
					// indexer; Expression.Property then binds that name with the key as its
					// argument.
					var indexers = my.Type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
					while (index < indexers.Length)
					{
						var indexer = indexers[index];
						if (indexer.GetIndexParameters().Length > 0)
						{
							indexerName = indexer.Name;
							break;
						}
						index++;
					}
				}

				// The first and last characters are dropped, so the segment must be the bracket
				// alone: "[2]" gives 2 and "['id']" gives the key 'id' with its quote characters
				// kept.
				var value = item.Substring(1, item.Length - 2);
				if (value.Contains("\"") || value.Contains("'"))
				{
					var constant = System.Linq.Expressions.Expression.Constant(value, typeof(string));
					my = System.Linq.Expressions.Expression.Property(my, indexerName, constant);
				}
				else
				{
					// Keys without quotes go through Convert.ToInt32, so "[x]" throws
					// FormatException while building.
					var constant = System.Linq.Expressions.Expression.Constant(System.Convert.ToInt32(value), typeof(int));
					my = System.Linq.Expressions.Expression.Property(my, indexerName, constant);
				}
			}
			else
			{
				var newName = item;
				if (item.Contains("|"))
				{
					// Names are tried left to right, property before field for each; the first
					// match wins, e.g. "Name|_name" reads Name when it exists and the field _name
					// otherwise. When no name matches, the segment is skipped and the expression
					// stays unchanged.
					var spilt = item.Split('|');
					var i = 0;
					var name = item;
					while (i < spilt.Length)
					{
						name = spilt[i];
						if (my.Type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null)
						{
							my = System.Linq.Expressions.Expression.Property(my, name);
							break;
						}

						if (my.Type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null)
						{
							my = System.Linq.Expressions.Expression.Field(my, name);
							break;
						}

						i++;
					}
				}
				else
				{
					my = GarbeNia.Internal.Accessors.AccessorHelper.PropertyOrField(my, newName);
				}
			}
		}

		return my;
	}
}
