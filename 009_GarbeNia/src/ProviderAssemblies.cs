using System;
using System.Linq;
using System.Reflection;
using GarbeNia;

/// <summary>A provider assemblies lookup.</summary>
internal class ProviderAssemblies
{
	/// <summary>The SQL server assembly.</summary>
	private static Assembly _SqlServerAssembly = null;
	/// <summary>
	/// Cached separately from _SqlServerAssembly so both client families can be resolved in one
	/// process; the first registration for each wins.
	/// </summary>
	private static Assembly _SqlServerAssemblyLegacy = null;

	/// <summary>
	/// These fields are public and may be set directly; the getters only search loaded assemblies
	/// while the field is null.
	/// </summary>
	public static Assembly SqliteSystemAssembly;
	public static Assembly MicrosoftSqliteAssembly;
	public static Assembly DevartSqliteAssembly;
	public static Assembly MySqlDataAssembly;
	public static Assembly DevartMySqlAssembly;
	public static Assembly MySqlConnectorAssembly;
	public static Assembly SqlServerCeAssembly;
	public static Assembly GlimpseAdoAssembly;
	public static Assembly MiniProfilerAssembly;
	public static Assembly HibernatingRhinosAssembly;
	public static Assembly NpgsqlAssembly;
	public static Assembly DevartPostgreSqlAssembly;
	public static Assembly spareAssembly;
	public static Assembly OracleDataAccessAssembly;
	public static Assembly OracleManagedDataAccessAssembly;
	public static Assembly DevartOracleAssembly;
	public static Assembly FirebirdClientAssembly;

	/// <summary>Registers the SQL client assembly used by the bulk operation.</summary>
	/// <param name="bulkOperation">The bulk operation.</param>
	/// <param name="assembly">The SQL client assembly.</param>
	public static void RegisterBulkAssembly(BulkOperation bulkOperation, Assembly assembly)
	{
		// Every registration marks the context read-only, whatever client is passed.
		bulkOperation.Context.IsReadOnly = true;
		// Only Microsoft.Data.SqlClient sets IsComplete and fills the primary cache; any other
		// assembly goes to the legacy slot.
		if (assembly.GetName().Name == "Microsoft.Data.SqlClient")
		{
			bulkOperation.Context.IsComplete = true;
			if (_SqlServerAssembly == null)
			{
				_SqlServerAssembly = assembly;
			}
		}
		else
		{
			if (_SqlServerAssemblyLegacy == null)
			{
				_SqlServerAssemblyLegacy = assembly;
			}
		}
	}

	/// <summary>Gets the SQL client assembly described by bulkOperation.</summary>
	/// <param name="bulkOperation">The bulk operation.</param>
	/// <returns>The SQL client assembly.</returns>
	public static Assembly ResolveSqlClientAssembly(BulkOperation bulkOperation)
	{
		// PrepareOperation decides which client family is used; the chosen cache is filled lazily
		// and then kept.
		if (bulkOperation.Context.PrepareOperation(bulkOperation))
		{
			if (_SqlServerAssembly == null)
			{
				// Stays null if the assembly is not loaded yet, so a later call searches again.
				_SqlServerAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Microsoft.Data.SqlClient");
			}

			return _SqlServerAssembly;
		}

		if (_SqlServerAssemblyLegacy == null)
		{
			// Newer System.Data.SqlClient is preferred; System.Data is the fallback for .NET
			// Framework, where SqlClient lives inside it.
			_SqlServerAssemblyLegacy = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "System.Data.SqlClient");

			if (_SqlServerAssemblyLegacy == null)
			{
				_SqlServerAssemblyLegacy = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "System.Data");
			}
		}

		return _SqlServerAssemblyLegacy;
	}

	/// <summary>Gets the firebird assembly.</summary>
	/// <returns>The firebird assembly.</returns>
	public static Assembly GetFirebirdAssembly()
	{
		if (FirebirdClientAssembly == null)
		{
			// Each getter below searches the assemblies loaded at call time; a null result is not
			// cached, so a driver loaded later is still found on the next call.
			FirebirdClientAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "FirebirdSql.Data.FirebirdClient");
		}

		return FirebirdClientAssembly;
	}

	/// <summary>Gets the SQLite assembly.</summary>
	/// <returns>The SQLite assembly.</returns>
	public static Assembly GetSqliteSystemAssembly()
	{
		if (SqliteSystemAssembly == null)
		{
			// SingleOrDefault throws InvalidOperationException if two loaded assemblies have this
			// name, for example two versions side by side.
			SqliteSystemAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "System.Data.SQLite");
		}

		return SqliteSystemAssembly;
	}

	/// <summary>Gets the SQLite assembly core.</summary>
	/// <returns>The SQLite assembly core.</returns>
	public static Assembly GetMicrosoftSqliteAssembly()
	{
		if (MicrosoftSqliteAssembly == null)
		{
			MicrosoftSqliteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Microsoft.Data.SQLite");
		}

		return MicrosoftSqliteAssembly;
	}

	/// <summary>Gets the Devart SQLite assembly.</summary>
	/// <returns>The Devart SQLite assembly.</returns>
	public static Assembly GetDevartSqliteAssembly()
	{
		if (DevartSqliteAssembly == null)
		{
			DevartSqliteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.SQLite");
		}

		return DevartSqliteAssembly;
	}

	/// <summary>Gets my SQL assembly.</summary>
	/// <returns>The my SQL assembly.</returns>
	public static Assembly GetMySqlDataAssembly()
	{
		if (MySqlDataAssembly == null)
		{
			MySqlDataAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "MySql.Data");
		}

		return MySqlDataAssembly;
	}

	/// <summary>Gets the Devart MySQL assembly.</summary>
	/// <returns>The Devart MySQL assembly.</returns>
	public static Assembly GetDevartMySqlAssembly()
	{
		if (DevartMySqlAssembly == null)
		{
			DevartMySqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.MySql");
		}

		return DevartMySqlAssembly;
	}

	/// <summary>Gets the MySqlConnector assembly.</summary>
	/// <returns>The MySqlConnector assembly.</returns>
	public static Assembly GetMySqlConnectorAssembly()
	{
		if (MySqlConnectorAssembly == null)
		{
			MySqlConnectorAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "MySqlConnector");
		}

		return MySqlConnectorAssembly;
	}

	/// <summary>Gets the SQL server CE assembly.</summary>
	/// <returns>The SQL server CE assembly.</returns>
	public static Assembly GetSqlServerCeAssembly()
	{
		if (SqlServerCeAssembly == null)
		{
			SqlServerCeAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "System.Data.SqlServerCe");
		}

		return SqlServerCeAssembly;
	}

	/// <summary>Gets the glimpse assembly.</summary>
	/// <returns>The glimpse assembly.</returns>
	public static Assembly GetGlimpseAdoAssembly()
	{
		if (GlimpseAdoAssembly == null)
		{
			GlimpseAdoAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Glimpse.Ado");
		}

		return GlimpseAdoAssembly;
	}

	/// <summary>Gets the miniprofiler assembly.</summary>
	/// <returns>The miniprofiler assembly.</returns>
	public static Assembly GetMiniProfilerAssembly()
	{
		if (MiniProfilerAssembly == null)
		{
			// Profiler assemblies are looked up so commands wrapped by them can be recognised
			// alongside the real drivers.
			MiniProfilerAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "MiniProfiler.Shared");
		}

		return MiniProfilerAssembly;
	}

	/// <summary>Gets the hibernating assembly.</summary>
	/// <returns>The hibernating assembly.</returns>
	public static Assembly GetHibernatingRhinosAssembly()
	{
		if (HibernatingRhinosAssembly == null)
		{
			HibernatingRhinosAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "HibernatingRhinos.Profiler.Appender");
		}

		return HibernatingRhinosAssembly;
	}

	/// <summary>Gets the npgsql assembly.</summary>
	/// <returns>The npgsql assembly.</returns>
	public static Assembly GetNpgsqlAssembly()
	{
		if (NpgsqlAssembly == null)
		{
			NpgsqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Npgsql");
		}

		return NpgsqlAssembly;
	}

	/// <summary>Gets the Devart PostgreSQL assembly.</summary>
	/// <returns>The Devart PostgreSQL assembly.</returns>
	public static Assembly GetDevartPostgreSqlAssembly()
	{
		if (DevartPostgreSqlAssembly == null)
		{
			DevartPostgreSqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.PostgreSql");
		}

		return DevartPostgreSqlAssembly;
	}

	/// <summary>Gets the oracle client assembly.</summary>
	/// <returns>The oracle client assembly.</returns>
	public static Assembly GetOracleDataAccessAssembly()
	{
		if (OracleDataAccessAssembly == null)
		{
			// FirstOrDefault, unlike the other lookups, tolerates several loaded versions of the
			// Oracle client and takes the first in load order.
			OracleDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "Oracle.DataAccess");
		}

		return OracleDataAccessAssembly;
	}

	/// <summary>Gets the oracle managed client assembly.</summary>
	/// <returns>The oracle managed client assembly.</returns>
	public static Assembly GetOracleManagedDataAccessAssembly()
	{
		if (OracleManagedDataAccessAssembly == null)
		{
			// Same as the unmanaged Oracle client: duplicates are allowed and the first loaded one
			// is used.
			OracleManagedDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "Oracle.ManagedDataAccess");
		}

		return OracleManagedDataAccessAssembly;
	}

	/// <summary>Gets the Devart oracle assembly.</summary>
	/// <returns>The Devart oracle assembly.</returns>
	public static Assembly GetDevartOracleAssembly()
	{
		if (DevartOracleAssembly == null)
		{
			DevartOracleAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.Oracle");
		}

		return DevartOracleAssembly;
	}
}
