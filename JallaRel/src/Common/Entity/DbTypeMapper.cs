/*
 * Reads facets such as precision, scale, maximum length and Unicode from Entity Framework type
 * usages, maps a primitive type kind to a DbType by matching enum names, and copies those facets
 * onto a provider parameter. Every lookup goes through TryGetFacetValue or its metadata-property
 * twin, so a missing or wrongly typed value gives false or default(T), not an exception.
 */
using System;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;
using JallaRel.Common;

namespace JallaRel.Common.Entity
{
	#region DbTypeMapper

	/// <summary>
	/// Facet, type and parameter helpers over Entity Framework type usages.
	/// </summary>
	internal static class DbTypeMapper
	{
		/// <summary>
		/// Name lookup is case-sensitive (ignoreCase false). A facet that is absent, or whose Value
		/// is null or not a T, returns false and leaves value as default(T). For example, a
		/// MaxLength facet holding the int 50 yields true and 50.
		/// </summary>
		private static bool TryGetFacetValue<T>(TypeUsage type, string facetName, out T value)
		{
			Facet facet;
			value = default(T);
			if (!type.Facets.TryGetValue(facetName, false, out facet) || !(facet.Value is T))
				return false;
			value = (T)facet.Value;
			return true;
		}

		internal static bool TryGetPrecision(TypeUsage type, out byte precision)
		{
			return TryGetFacetValue(type, FacetNames.PrecisionFacet, out precision);
		}

		internal static bool TryGetScale(TypeUsage type, out byte scale)
		{
			return TryGetFacetValue(type, FacetNames.ScaleFacet, out scale);
		}

		internal static bool TryGetMaxLength(TypeUsage type, out int maxLength)
		{
			return TryGetFacetValue(type, FacetNames.MaxLengthFacet, out maxLength);
		}

		internal static bool TryGetIsUnicode(TypeUsage type, out bool isUnicode)
		{
			return TryGetFacetValue(type, FacetNames.UnicodeFacet, out isUnicode);
		}

		/// <summary>
		/// A facet with no value, or an unbounded one, reads as the largest value its description allows.
		/// </summary>
		internal static T GetFacetValueOrDefault<T>(TypeUsage type, string facetName)
		{
			T value;
			Facet facet;
			// This falls back only when the facet exists but its value is not a T, and its
			// description's MaxValue is a T. A facet that is absent altogether returns default(T),
			// such as 0 for int.
			if (!TryGetFacetValue(type, facetName, out value) && type.Facets.TryGetValue(facetName, false, out facet) && facet.Description.MaxValue is T)
				value = (T)(object)facet.Description.MaxValue;
			return value;
		}

		internal static bool TryGetPrimitiveTypeKind(TypeUsage type, out PrimitiveTypeKind kind)
		{
			PrimitiveType primitiveType = type.EdmType as PrimitiveType;
			// For a non-primitive type such as an entity, row or collection, this returns false,
			// and kind is the enum's zero value, which callers must not use.
			kind = primitiveType == null ? default(PrimitiveTypeKind) : primitiveType.PrimitiveTypeKind;
			return primitiveType != null;
		}

		/// <summary>
		/// The element type of a collection type.
		/// </summary>
		internal static TypeUsage GetEdmValueTypeUsage(TypeUsage type)
		{
			// Precondition: type must be a collection type. Any other EdmType makes this cast
			// throw InvalidCastException.
			return ((CollectionType)type.EdmType).TypeUsage;
		}

		internal static DbType GetDbType(PrimitiveTypeKind kind)
		{
			DbType dbType;
			// Matching is by name: PrimitiveTypeKind.Int32 becomes DbType.Int32, while a kind with
			// no DbType member of the same name, such as Geography, falls to DbType.Object.
			return Enum.TryParse(kind.ToString(), out dbType) ? dbType : DbType.Object;
		}

		/// <summary>
		/// Each property is set only when its facet is present and typed, so anything absent keeps
		/// the parameter's earlier value. For example, a Decimal with precision 10 and scale 2 sets
		/// DbType.Decimal, Precision 10 and Scale 2, and leaves Size as it was.
		/// </summary>
		internal static void ConfigureParameter(DbParameterBase parameter, TypeUsage type)
		{
			PrimitiveTypeKind kind;
			int maxLength;
			byte precision, scale;
			if (TryGetPrimitiveTypeKind(type, out kind))
				parameter.DbType = GetDbType(kind);
			if (TryGetMaxLength(type, out maxLength))
				parameter.Size = maxLength;
			if (TryGetPrecision(type, out precision))
				parameter.Precision = precision;
			if (TryGetScale(type, out scale))
				parameter.Scale = scale;
		}

		internal static T GetMetadataProperty<T>(MetadataItem item, string propertyName)
		{
			MetadataProperty property;
			// Lookup is case-sensitive. A missing property, or a value of another type, returns
			// default(T).
			if (item.MetadataProperties.TryGetValue(propertyName, false, out property) && property.Value is T)
				return (T)property.Value;
			return default(T);
		}
	}

	#endregion
}
