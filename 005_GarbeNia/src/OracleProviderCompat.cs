/*
 * Looks up optional provider members by reflection and caches one delegate per operation in static
 * fields, so only the first call pays for the lookup. ReadDisableQuoting compiles an expression
 * tree that reads a static Instance property, then Workarounds, then DisableQuoting. It tries the
 * EF6 entity assembly first and hands off to ResolveDisableQuoting for the EFCore one. Any failure
 * leaves a delegate that returns false. InvokeUnpreparedExecute and InvokeUnprepare build their
 * delegates from the first command's runtime type, and fall back to NoOp when the member is
 * missing or reflection throws.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

class OracleProviderCompat
    {
        /// <summary>
        /// Set by ReadDisableQuoting or ResolveDisableQuoting; while it is null, the next
        /// ReadDisableQuoting call rebuilds it.
        /// </summary>
        private static Func<bool> getDisableQuotingEF6_LAMBDA;
        /// <summary>
        /// Built from the first command passed to InvokeUnpreparedExecute and reused for every
        /// later command.
        /// </summary>
        private static Action<DbCommand> unpreparedExecutionOnLAMBDA;
        /// <summary>
        /// Built from the first command passed to InvokeUnprepare and reused for every later
        /// command.
        /// </summary>
        private static Action<DbCommand> usePreparedUnpreparedCommandLAMBDA;

        public static bool ReadDisableQuoting()
        {
            // The compiled delegate reads the live property value on each call, so only the
            // assembly scan and compilation are cached, not the flag itself.
            if (getDisableQuotingEF6_LAMBDA == null)
            {
                try
                {
                    // SingleOrDefault throws if two loaded assemblies share this name; the catch
                    // below then routes to the EFCore path.
                    Assembly assemblyEF6 = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.Oracle.Entity.EF6");
                    if (assemblyEF6 != null)
                    {
                        // Expression.Property with a null instance builds a static property
                        // access; if GetType or GetProperty returns null, this throws and lands in
                        // the catch.
                        Expression expression = Expression.Property(null, assemblyEF6
                                                         .GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig")
                                                         .GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public));
                        MemberExpression member = Expression.Property(expression, expression.Type.GetProperty("Workarounds"));
                        expression = Expression.Property(member, member.Type.GetProperty("DisableQuoting"));
                        getDisableQuotingEF6_LAMBDA = Expression.Lambda<Func<bool>>(expression).Compile();
                    }
                    else
                    {
                        ResolveDisableQuoting();
                    }
                }
                catch (Exception)
                {
                    ResolveDisableQuoting();
                }
            }
            // Non-null here, because every branch above ends by assigning the field, either
            // directly or through ResolveDisableQuoting, which assigns in both its try and its
            // catch.
            return getDisableQuotingEF6_LAMBDA();
        }
        public static void ResolveDisableQuoting()
        {
            try
            {
                Assembly assemblyEFCore = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.Oracle.Entity.EFCore");
                // When the EFCore assembly is not loaded, assemblyEFCore is null and this call
                // throws, so the catch installs the reader that returns false.
                var t = assemblyEFCore
                          .GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig")
                                      .GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                Expression expression = Expression.Property(null, t);
                MemberExpression member = Expression.Property(expression, expression.Type.GetProperty("Workarounds"));
                expression = Expression.Property(member, member.Type.GetProperty("DisableQuoting"));
                getDisableQuotingEF6_LAMBDA = Expression.Lambda<Func<bool>>(expression).Compile();
            }
            catch (Exception)
            {
                // Used when neither entity assembly exposes the Instance, Workarounds and
                // DisableQuoting chain; DisableQuoting is then reported as false on every call.
                getDisableQuotingEF6_LAMBDA = () => false;
            }
        }

        public static void InvokeUnpreparedExecute(DbCommand cmd)
        {
            if (unpreparedExecutionOnLAMBDA == null)
            {
                try
                {
                    // The lookup uses the runtime type of this first command, so the cached
                    // delegate assumes that later commands expose the same property.
                    PropertyInfo unpreparedExecutionPropertyInfo = cmd.GetType().GetProperty("UnpreparedExecute", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (unpreparedExecutionPropertyInfo == null)
                        unpreparedExecutionOnLAMBDA = NoOp;
                    else
                        unpreparedExecutionOnLAMBDA = (_cmd) =>
                        {
                            // Runs once per call, on the command passed at that time rather than
                            // the one used for the lookup.
                            unpreparedExecutionPropertyInfo.SetValue(_cmd, true, null);
                        };
                }
                catch (Exception)
                {
                    unpreparedExecutionOnLAMBDA = NoOp;
                }
            }
            unpreparedExecutionOnLAMBDA(cmd);
        }

        public static void InvokeUnprepare(DbCommand cmd)
        {
            if (usePreparedUnpreparedCommandLAMBDA == null)
            {
                try
                {
                    MethodInfo preapreMethod = cmd.GetType().GetMethod("Unprepare", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    // Unprepare is invoked with no arguments; a missing method yields NoOp rather
                    // than an error.
                    usePreparedUnpreparedCommandLAMBDA = preapreMethod == null ? NoOp : (_cmd) => preapreMethod.Invoke(_cmd, null);
                }
                catch (Exception)
                {
                    usePreparedUnpreparedCommandLAMBDA = NoOp;
                }
            }
            usePreparedUnpreparedCommandLAMBDA(cmd);
        }

        /// <summary>
        /// Fallback delegate for when reflection setup throws or finds no such member; the command is
        /// left unchanged.
        /// </summary>
        public static void NoOp(DbCommand _cmd)
        {

        }
    }
