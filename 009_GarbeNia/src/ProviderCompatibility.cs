using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

/// <summary>A provider compatibility helper.</summary>
internal class ProviderCompatibility
{
	/// <summary>
	/// Compiled once and cached for the process; null means not yet resolved. Every path through
	/// ResolveDisableQuoting assigns it, so the final call never sees null.
	/// </summary>
	private static Func<bool> _GetDisableQuoting;

	/// <summary>Gets a value indicating whether the disable quoting is used.</summary>
	/// <returns>true if disable quoting, false if not.</returns>
	public static bool ResolveDisableQuoting()
	{
		if (_GetDisableQuoting == null)
		{
			try
			{
				// SingleOrDefault throws if two assemblies share this name; the catch then falls
				// back to the EF Core lookup.
				var asm = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.Oracle.Entity.EF6");
				if (asm != null)
				{
					var instanceProperty = asm
						.GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig")
						.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);

					// A null instance expression reads the static Instance property, so the
					// compiled lambda takes no arguments.
					var propInstance = Expression.Property(null, instanceProperty);

					var workaroundsProperty = propInstance.Type.GetProperty("Workarounds");
					var propWorkarounds = Expression.Property(propInstance, workaroundsProperty);

					var disableQuotingProperty = propWorkarounds.Type.GetProperty("DisableQuoting");
					var body = Expression.Property(propWorkarounds, disableQuotingProperty);

					// Compiling the chain Instance.Workarounds.DisableQuoting once avoids
					// reflection on every later read.
					_GetDisableQuoting = Expression.Lambda<System.Func<bool>>(body).Compile();
				}
				else
				{
					// No EF6 assembly is loaded, so the EF Core provider is tried next.
					ResolveDisableQuotingByReflection();
				}
			}
			catch (Exception)
			{
				ResolveDisableQuotingByReflection();
			}
		}

		return _GetDisableQuoting();
	}

	/// <summary>Resolves the disable quoting value from the EF Core provider, or false if it is not available.</summary>
	public static void ResolveDisableQuotingByReflection()
	{
		try
		{
			// If no EFCore assembly is loaded, asm is null and the GetType call throws; the catch
			// then makes the result always false.
			var asm = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.Oracle.Entity.EFCore");

			var instanceProperty = asm
				.GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig")
				.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);

			var propInstance = Expression.Property(null, instanceProperty);

			var workaroundsProperty = propInstance.Type.GetProperty("Workarounds");
			var propWorkarounds = Expression.Property(propInstance, workaroundsProperty);

			var disableQuotingProperty = propWorkarounds.Type.GetProperty("DisableQuoting");
			var body = Expression.Property(propWorkarounds, disableQuotingProperty);

			_GetDisableQuoting = Expression.Lambda<System.Func<bool>>(body).Compile();
		}
		catch (Exception)
		{
			// Any failure, missing assembly, type or property, makes the value a constant false,
			// and it is cached like a found one.
			_GetDisableQuoting = () => false;
		}
	}

	/// <summary>
	/// These delegates are built from the type of the first command seen and reused for every later
	/// command.
	/// </summary>
	private static Action<DbCommand> _UnpreparedExecute;
	private static Action<DbCommand> _Unprepare;

	/// <summary>Sets the unprepared execute flag on the command.</summary>
	/// <param name="cmd">The cmd to act on.</param>
	public static void EnableUnpreparedExecute(DbCommand cmd)
	{
		if (_UnpreparedExecute == null)
		{
			try
			{
				// GetProperty returns null rather than throwing when the property is absent, so
				// the catch does not cover that case; a null result falls back to doing nothing.
				var prop = cmd.GetType().GetProperty("UnpreparedExecute", BindingFlags.Public | BindingFlags.Instance);
				_UnpreparedExecute = prop == null ? DoNothing : (cmd2) => prop.SetValue(cmd2, true, null);
			}
			catch (Exception)
			{
				_UnpreparedExecute = (cmd2) => DoNothing(cmd2);
			}
		}

		_UnpreparedExecute(cmd);
	}

	/// <summary>Invokes the Unprepare method of the command.</summary>
	/// <param name="cmd">The cmd to act on.</param>
	public static void InvokeUnprepare(DbCommand cmd)
	{
		if (_Unprepare == null)
		{
			try
			{
				// As with the property lookup, a missing method yields null here and falls back
				// to doing nothing.
				var method = cmd.GetType().GetMethod("Unprepare", BindingFlags.Public | BindingFlags.Instance);
				_Unprepare = method == null ? DoNothing : (cmd2) => method.Invoke(cmd2, null);
			}
			catch (Exception)
			{
				_Unprepare = (cmd2) => DoNothing(cmd2);
			}
		}

		_Unprepare(cmd);
	}

	/// <summary>Does nothing with the command.</summary>
	/// <param name="cmd">The cmd to act on.</param>
	public static void DoNothing(DbCommand cmd)
	{
	}
}
