using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class EntityJsonBuilder
{
    internal static JsonNode? ToJsonNode(object? entity, EntityTypeZInfo mapping, int? index, bool isCollection)
    {
        object? k1Value;
        if (entity == null)
        {
            if (isCollection)
            {
                return new JsonArray();
            }

            return null;
        }

        if (isCollection)
        {
            index = 1;

            var elementList = new List<JsonNode?>();
            foreach (var element in (IEnumerable)entity)
            {
                var propertyData = ToJsonNode(element, mapping, index++ , false);
                elementList.Add(propertyData);
            }
            return new JsonArray(elementList.ToArray());

        }


        var jsonObject = new JsonObject();

        foreach (var property in mapping.PropertiesHashSet)
        {
            if (property.IsKey()) continue;

            var propertyName = property.GetJsonPropertyName();

            k1Value = property.ToZInfo().GetClrValue(entity);

            object? jsonValue = ConvertToProvider(k1Value, property);

#if EFCORE3 || EF5 || EF6 || EF7 || EF8
            if (jsonValue is string && property.ToZInfo().ClrTypeWithoutNullable != typeof(string))
#else
            if (jsonValue is string jsonString && property.ToZInfo().ClrTypeWithoutNullable != typeof(string))
#endif
            {
#if EFCORE3 || EF5 || EF6 || EF7 || EF8
                if (k1Value is IEnumerable)
#else
                if (k1Value is IEnumerable _)
#endif
                {
                    try
                    {
#if EFCORE3 || EF5 || EF6 || EF7 || EF8
                        jsonObject[propertyName] = JsonNode.Parse((string)jsonValue);
#else
                        jsonObject[propertyName] = JsonNode.Parse(jsonString);
#endif
                        continue;
                    }
                    catch
                    {
                        throw new Exception($"Oops! The value for the JSON property '{propertyName}' could not be converted. {ExceptionMessage.PleaseReportTheIssue39()}");
                    }
                }
            }

            jsonObject[propertyName] = JsonValue.Create(jsonValue);
        }

        var navigations = mapping.Navigations.Value.Where(s => !s.IsExcluded).ToList();
        foreach (var key in navigations)
        {
            if (key.InnerNavigation.IsOnDependent) continue;

            var navigationName = key.TargetEntityTypeInfo.InnerEntityType.GetJsonPropertyName();
            var navigationValue = ToJsonNode(GetNavigationValue(key, entity), key.TargetEntityTypeInfo, null, key.IsCollection);
            jsonObject[navigationName] = navigationValue;
        }

        return jsonObject;
    }

    internal static object? GetNavigationValue(NavigationZInfo key, object entity)
    {
        object? navigationValue = null;
        if (key.IsCollection)
        {
            navigationValue = key.GetTargetEntities(entity);
        }
        else
        {
            navigationValue = key.GetTargetEntity(entity);
        }

        return navigationValue;
    }


    internal static object? ConvertToProvider(object? k1Value, IProperty property)
    {
        var typeMapping = property.GetTypeMapping();

        if (k1Value != null)
        {
            if (IsNonIntegralType(k1Value.GetType()) && GetNonNullableType(typeMapping.ClrType).IsEnum)
            {
                k1Value = Enum.ToObject(GetNonNullableType(typeMapping.ClrType), k1Value);
            }
        }

        var converter = typeMapping.Converter;
        if (converter != null)
        {
            if (k1Value != null)
            {
                k1Value = converter.ConvertToProvider(k1Value);
            }
        }

        return k1Value;
    }

    internal static bool IsNonIntegralType(Type type)
    {
        type = GetNonNullableType(type);

        if (type == typeof(int) ||
            type == typeof(long) ||
            type == typeof(short) ||
            type == typeof(byte) ||
            type == typeof(uint) ||
            type == typeof(ulong) ||
            type == typeof(ushort) ||
            type == typeof(sbyte) ||
            type == typeof(char))
        {
            return true;
        }

        return false;
    }

    internal static Type GetNonNullableType(Type type)
    {
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    internal static PropertyZInfo? ResolveJsonColumn(List<EntityTypeZInfo> entityTypes, ColumnModification columnModification, BulkOperation bulkOperationInfo)
    {
        PropertyZInfo? propertyZInfo = null;

        if (entityTypes.Count(s => s.JsonColumnName.Equals(columnModification.ColumnName)) != 1)
        {
            throw new Exception($"Oops! 100-This scenario is not yet supported (We are still working on `ToJson` mapping, we would like to know your scenario that throw this error). {ExceptionMessage.PleaseReportTheIssue39()}");
        }

        var entityTypeZInfo = entityTypes.Where(s => s.JsonColumnName.Equals(columnModification.ColumnName)).First();

        if (entityTypeZInfo.IsInjected)
        {
            var columns = entityTypeZInfo.RealEntityType.PropertiesHashSetWithOwnedSameTableMappingLogique.Value.Where(s => s.DeclaringType == entityTypeZInfo.InnerEntityType);

            if (columns.Count() == 1)
            {
                propertyZInfo = columns.Single().ToZInfo();

                if (bulkOperationInfo.RelationalModificationColumnNameByName.ContainsKey(columnModification.ColumnName) == false)
                {
                    bulkOperationInfo.RelationalModificationColumnNameByName.Add(columnModification.ColumnName, propertyZInfo.InnerProperty.Name);
                }
                else
                {
                    throw new Exception($"Oops! 101-{ExceptionMessage.PleaseReportTheIssue40()}");
                }
            }
            else
            {
                throw new Exception($"Oops! 103-This scenario is not yet supported (We are still working on `ToJson` mapping, we would like to know your scenario that throw this error). {ExceptionMessage.PleaseReportTheIssue39()}");
            }

            if (columnModification.IsRead)
            {
                throw new Exception($"Oops! 104-This scenario is not yet supported (We are still working on `ToJson` mapping). {ExceptionMessage.PleaseReportTheIssue39()}");
            }
        }

        return propertyZInfo;
    }


}
