using System;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Lors d’une action d’écriture comme un BulkSaveChanges, toutes les propriétés de navigation qui n’ont pas encore été chargée sont chargées (lazy loading).
/// Ici, on empêche le chargement seulement.
/// C’est surtout utile pour les action DELETE ou là on charge toujours la navigation pour savoir combien d’éléments supprimés dans les entitées.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "Test Code")]
public class EFELazyLoadCheckExcludeAttribute : Attribute
{
    /// <summary>
    /// Lors d’une action d’écriture comme un BulkSaveChanges, toutes les propriétés de navigation qui n’ont pas encore été chargée sont chargées (lazy loading).
    /// Ici, on empêche le chargement seulement.
    /// C’est surtout utile pour les action DELETE ou là on charge toujours la navigation pour savoir combien d’éléments supprimés dans les entitées.
    /// </summary>
    public EFELazyLoadCheckExcludeAttribute()
    {
    }
}
