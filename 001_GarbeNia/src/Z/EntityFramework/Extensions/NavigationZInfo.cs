/*
 * Wraps one Entity Framework Core navigation with the facts needed to walk from an entity to its
 * related entities. The constructor does all the work. It decides whether the owning entity is the
 * principal side of the navigation's foreign key and picks the navigation used to read the related
 * data. It then sorts the key into owned or ordinary from the entity info's key sets. Last, it
 * builds a reflection delegate that returns either one target or a sequence of targets.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace Z.EntityFramework.Extensions
{
    public class NavigationZInfo
    {
        public EntityTypeZInfo InnerEntityTypeInfo { get; set; }

        public Microsoft.EntityFrameworkCore.Metadata.INavigation InnerNavigation { get; set; }

        public bool IsNavigation { get; set; }

        public bool IsPrincipal
        {
            get;
            set;
        }

        public Microsoft.EntityFrameworkCore.Metadata.IEntityType PrincipalEntityType { get; set; }

        public Microsoft.EntityFrameworkCore.Metadata.IEntityType DependentEntityType { get; set; }

        public bool IsOwned
        {
            get;
            set;
        }

        public bool Is_OwnedOne_SameTable
        {
            get;
            set;
        }

        public bool Is_OwnedOne_OtherTable
        {
            get;
            set;
        }

        public bool Is_OwnedMany_OtherTable
        {
            get;
            set;
        }

        public EntityTypeZInfo FromEntityTypeInfo { get; set; }

        public EntityTypeZInfo TargetEntityTypeInfo
        {
            get;
            set;
        }

        public Func<object, object> GetTargetEntity
        {
            get;
            set;
        }

        public Func<object, IEnumerable<object>> GetTargetEntities
        {
            get;
            set;
        }

        public Microsoft.EntityFrameworkCore.Metadata.INavigation GetterNavigation { get; set; }

        /// <summary>A navigation ignored for JSON writing: one that points back to the owner.</summary>
        public bool IsExcluded => InnerNavigation.ForeignKey.IsOwnership && InnerNavigation.IsOnDependent;

        public bool IsCollection { get; set; }

        public bool IsDirectSelfHierarchy { get; set; }

        public NavigationZInfo(EntityTypeZInfo entityTypeInfo, Microsoft.EntityFrameworkCore.Metadata.INavigation navigation)
        {
            InnerEntityTypeInfo = entityTypeInfo;
            InnerNavigation = navigation;

            FromEntityTypeInfo = entityTypeInfo;
            TargetEntityTypeInfo = PublicExtensions.ToZInfo(navigation.TargetEntityType);

            // Under inheritance mapping, the principal end may be a base type of this entity, so a
            // match anywhere in the base chain also counts as principal.
            if (entityTypeInfo.IsTPC || entityTypeInfo.IsTPH || entityTypeInfo.IsTPT)
            {
                IsPrincipal = InnerNavigation.ForeignKey.PrincipalEntityType == InnerEntityTypeInfo.InnerEntityType || entityTypeInfo.AllBaseTypesAscending.Contains(InnerNavigation.ForeignKey.PrincipalEntityType);
            }
            else
            {
                IsPrincipal = InnerNavigation.ForeignKey.PrincipalEntityType == InnerEntityTypeInfo.InnerEntityType;
            }

            // Reads away from this side: principal to dependent when principal, otherwise
            // dependent to principal.
            GetterNavigation = IsPrincipal ? InnerNavigation.ForeignKey.PrincipalToDependent : InnerNavigation.ForeignKey.DependentToPrincipal;
            // When this side is not principal, the two types are stored swapped, so
            // PrincipalEntityType holds the key's declaring type and DependentEntityType its
            // principal type.
            PrincipalEntityType = IsPrincipal ? InnerNavigation.ForeignKey.PrincipalEntityType : InnerNavigation.ForeignKey.DeclaringEntityType;
            DependentEntityType = !IsPrincipal ? InnerNavigation.ForeignKey.PrincipalEntityType : InnerNavigation.ForeignKey.DeclaringEntityType;

            // The chosen direction can have no navigation property, for example a self-referencing
            // key that maps only one direction.
            if (GetterNavigation == null)
            {
                // Only a key whose declaring and principal types are equal gets a second try in
                // the opposite direction; the two type properties are not recomputed, but here
                // they are the same type anyway.
                if (InnerNavigation.ForeignKey.DeclaringEntityType == InnerNavigation.ForeignKey.PrincipalEntityType)
                {
                    IsPrincipal = !IsPrincipal;
                    GetterNavigation = IsPrincipal ? InnerNavigation.ForeignKey.PrincipalToDependent : InnerNavigation.ForeignKey.DependentToPrincipal;
                }

                if (GetterNavigation == null)
                {
                    // With no usable navigation in either direction, construction fails.
                    throw new Exception("Oops! should not be null");
                }
            }

            IsCollection = GetterNavigation?.IsCollection == true;

            // The first two owned sets are lazily built (read through Value); the third is a plain
            // collection.
            Is_OwnedOne_SameTable = entityTypeInfo.ForeignKeys_OwnedOne_SameTable.Value.Contains(navigation.ForeignKey);
            Is_OwnedOne_OtherTable = entityTypeInfo.ForeignKeys_OwnedOne_OtherTable.Value.Contains(navigation.ForeignKey);
            Is_OwnedMany_OtherTable = entityTypeInfo.ForeignKeys_OwnedMany_OtherTable.Contains(navigation.ForeignKey);

            IsOwned = Is_OwnedOne_SameTable || Is_OwnedOne_OtherTable || Is_OwnedMany_OtherTable;

            // A navigation is either owned or ordinary, never both.
            IsNavigation = !IsOwned;

            // Set only for ordinary navigations whose two ends are the same entity type, such as a
            // parent/child tree on one table.
            IsDirectSelfHierarchy = IsNavigation && PrincipalEntityType == DependentEntityType;

            // Prefers the CLR property and otherwise reads the backing field directly.
            if (GetterNavigation.PropertyInfo != null)
            {
                Func<object, object> getValue = GetterNavigation.PropertyInfo.GetValue;

                if (!IsCollection)
                {
                    // Only one of GetTargetEntity and GetTargetEntities is assigned; the other
                    // stays null, so callers choose by IsCollection.
                    GetTargetEntity = getValue;
                }
                else
                {
                    // Casts the collection value to a sequence of objects on each call.
                    GetTargetEntities = i => (IEnumerable<object>)getValue(i);
                }
            }
            else
            {
                Func<object, object> getValue = GetterNavigation.FieldInfo.GetValue;

                if (!IsCollection)
                {
                    GetTargetEntity = getValue;
                }
                else
                {
                    GetTargetEntities = i => (IEnumerable<object>)getValue(i);
                }
            }
        }
    }
}
