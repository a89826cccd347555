using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Xml;
using JallaRel.Common.Entity;

namespace JallaRel.PostgreSql.Entity
{
	/// <summary>
	/// PostgreSQL specific provider manifest
	/// </summary>
	internal class PgSqlProviderManifest : DbXmlEnabledProviderManifest
	{
		/// <summary>
		/// This is the value returned by NamespaceName, and the loaded schema documents are
		/// expected to use it.
		/// </summary>
		private string m_namespace = "JallaRel.PostgreSql";

		#region 构造

		/// <summary>
		/// 初始化 PgSqlProviderManifest 的新实例
		/// </summary>
		/// <param name="connection">链接</param>
		public PgSqlProviderManifest(DbConnection connection)
			: base(CreateManifestReader(connection))
		{
		}

		/// <summary>
		/// 初始化 PgSqlProviderManifest 的新实例
		/// </summary>
		/// <param name="manifestToken">清单令牌</param>
		public PgSqlProviderManifest(string manifestToken)
			: base(CreateManifestReader(new PgSqlConnection()))
		{
		}

		#endregion

		/// <summary>
		///   Retrieves the XML resource that describes the characteristics of the specified type.
		/// </summary>
		/// <returns>
		///   The <see cref="T:System.Xml.XmlReader" /> that contains the information that describes the characteristics of the store.
		/// </returns>
		/// <param name="informationType">The type of information to retrieve. The valid types are: StoreSchemaDefinition, StoreSchemaMapping, and ConceptualSchemaDefinition.</param>
		/// <exception cref="T:System.Exception">
		///    informationType is null.
		/// </exception>
		/// <exception cref="T:System.Exception">
		///   The provider returns null for informationType.
		/// </exception>
		protected override XmlReader GetDbInformation(string informationType)
		{
			// informationType is compared against the base-class constants.
			// ConceptualSchemaDefinition yields null, and any other value throws.
			if (informationType == StoreSchemaDefinition)
				return GetStoreSchemaDefinition();

			if (informationType == StoreSchemaMapping)
				return GetStoreSchemaMapping();

			if (informationType == ConceptualSchemaDefinition)
				return null; 

			throw new ArgumentException(string.Format("Provider returned null for GetDbInformation('{0}')", informationType));
		}

		/// <summary>
		///   Gets the <see cref="T:System.Data.Metadata.Edm.EdmType" /> that corresponds to the specified provider-specific <see cref="T:System.Data.Metadata.Edm.TypeUsage" />.
		/// </summary>
		/// <returns>
		///   The <see cref="T:System.Data.Metadata.Edm.EdmType" /> that corresponds to the specified provider-specific <see cref="T:System.Data.Metadata.Edm.TypeUsage" />.
		/// </returns>
		/// <param name="storeType">The provider-specific <see cref="T:System.Data.Metadata.Edm.TypeUsage" />. </param>
		/// <exception cref="T:System.ArgumentNullException">storeType is null. </exception>
		/// <exception cref="T:System.ArgumentException">Store type <paramref name="storeType" /> type '{storeType.EdmType.Name}' is not supported.</exception>
		public override TypeUsage GetEdmType(TypeUsage storeType)
		{
			if (storeType == null)
				throw new ArgumentNullException("storeType");

			// The switch labels are lower case, so lowering the name first makes matching
			// independent of the SSDL's casing.
			string storeTypeName = storeType.EdmType.Name.ToLowerInvariant();
			// Names missing from the map fail here with ArgumentException. A mapped name that has
			// no case below reaches default and throws NotSupportedException instead.
			if (!StoreTypeNameToEdmPrimitiveType.ContainsKey(storeTypeName))
				throw new ArgumentException(string.Format("Provider does not support the type '{0}'", storeTypeName));

			PrimitiveType edmPrimitiveType = StoreTypeNameToEdmPrimitiveType[storeTypeName];

			// SSDL for String or Binary may contain the MaxLength attribute, which affects the maxLength facet
			int maxLength = 0;
			// These defaults apply only where a case does not set them itself.
			bool isUnicode = true;
			bool isFixedLength = false;
			bool isMaxLengthConstant = true;

			byte precision, scale;

			switch (storeTypeName)
			{
				// Exact numeric types
				case "boolean":
				case "smallint":
				case "int":
				case "bigint":
				case "double precision":
				case "uniqueidentifier":
				case "real":
				case "float":
					return TypeUsage.CreateDefaultTypeUsage(edmPrimitiveType);

				case "decimal":
				case "numeric":
					// Both precision and scale must be present. If either is missing, the default
					// decimal usage is used.
					if (DbTypeMapper.TryGetPrecision(storeType, out precision) && DbTypeMapper.TryGetScale(storeType, out scale))
					{
						return TypeUsage.CreateDecimalTypeUsage(edmPrimitiveType, precision, scale);
					}

					return TypeUsage.CreateDecimalTypeUsage(edmPrimitiveType);


				// Variable-length character types
				case "varchar":
				case "varbit":
				case "point":
				case "line":
				case "lseg":
				case "box":
				case "path":
				case "polygon":
				case "circle":
				case "cidr":
				case "inet":
				case "macaddr":
				case "enum":
					// isMaxLengthConstant is true when the SSDL gives no MaxLength. In that case
					// the length-free overload is used.
					isMaxLengthConstant = !DbTypeMapper.TryGetMaxLength(storeType, out maxLength);
					// A length of 65535 is treated like no length at all, so the usage is built
					// without a MaxLength facet.
					if (maxLength == 65535)
						isMaxLengthConstant = true;
					// These types default to non-Unicode when the SSDL has no Unicode facet,
					// overriding the initial true.
					if (!DbTypeMapper.TryGetIsUnicode(storeType, out isUnicode))
						isUnicode = false;
					isFixedLength = false;

					if (!isMaxLengthConstant)
						return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, isUnicode, isFixedLength, maxLength);
					return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, isUnicode, isFixedLength);

				// Fixed-length character types
				case "char":
				case "bit":
					isMaxLengthConstant = !DbTypeMapper.TryGetMaxLength(storeType, out maxLength);
					isUnicode = false;
					isFixedLength = true;

					if (!isMaxLengthConstant)
						return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, isUnicode, isFixedLength, maxLength);
					return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, isUnicode, isFixedLength);

				case "text":
					isMaxLengthConstant = true;
					isUnicode = false;
					isFixedLength = false;

					return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, isUnicode, isFixedLength);


				// Binary types
				case "bytea":
					isMaxLengthConstant = !DbTypeMapper.TryGetMaxLength(storeType, out maxLength);
					isFixedLength = false;

					if (!isMaxLengthConstant)
						return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, isFixedLength, maxLength);
					return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, isFixedLength);


				// DateTime types
				case "interval":
				case "time":
				case "timetz":
					// A null precision leaves the time precision unspecified.
					return TypeUsage.CreateTimeTypeUsage(edmPrimitiveType, null);


				case "date":
				case "timestamp":
				case "timestamptz":
					return TypeUsage.CreateDateTimeTypeUsage(edmPrimitiveType, null);


				case "uuid":
					return TypeUsage.CreateDefaultTypeUsage(edmPrimitiveType);


				case "returning record":
				case "returning refcursor":
					// Function results of record or refcursor type are exposed as fixed-length
					// binary of length 1000.
					return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, true, 1000);

				default:
					throw new NotSupportedException(string.Format("Provider does not support the type '{0}'", storeTypeName));
			}
		}

		/// <summary>
		///   Gets the default store type that corresponds to and has the facets that best match the specified EDM type.
		/// </summary>
		/// <returns>
		///   The store type that corresponds to and has the facets that best match <paramref name="edmType" />.
		/// </returns>
		/// <param name="edmType">The EDM type for which to return the corresponding store type.</param>
		/// <exception cref="T:System.ArgumentNullException">edmType is null. </exception>
		/// <exception cref="T:System.ArgumentException">Type <paramref name="edmType" /> is not a primitve type.</exception>
		/// <exception cref="T:System.NotSupportedException">
		///   There is no corresponding store type for edmType.
		/// </exception>
		public override TypeUsage GetStoreType(TypeUsage edmType)
		{
			if (edmType == null)
				throw new ArgumentNullException("edmType");

			PrimitiveType primitiveType = edmType.EdmType as PrimitiveType;
			if (primitiveType == null)
				throw new ArgumentException(string.Format("Provider does not support type '{0}'", edmType.ToString()));

			ReadOnlyMetadataCollection<Facet> facets = edmType.Facets;

			switch (primitiveType.PrimitiveTypeKind)
			{
				case PrimitiveTypeKind.Binary:
					// Maps to bytea.
					return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["bytea"], false);


				// Boolean.
				case PrimitiveTypeKind.Boolean:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["boolean"]);


				case PrimitiveTypeKind.DateTime:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["timestamp"]);


				case PrimitiveTypeKind.Time:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["time"]);


				case PrimitiveTypeKind.Decimal:
					byte precision;
					if (!DbTypeMapper.TryGetPrecision(edmType, out precision))
					{
						// Without facets, a decimal maps to decimal(18,0).
						precision = 18;
					}
					byte scale;
					if (!DbTypeMapper.TryGetScale(edmType, out scale))
					{
						scale = 0;
					}
					// Maps to decimal.
					return TypeUsage.CreateDecimalTypeUsage(StoreTypeNameToStorePrimitiveType["decimal"], precision, scale);


				case PrimitiveTypeKind.Double:
					// Double maps to float and Single to real.
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["float"]);


				case PrimitiveTypeKind.Guid:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["uuid"]);


				case PrimitiveTypeKind.Single:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["real"]);

				case PrimitiveTypeKind.Int16:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["smallint"]);


				case PrimitiveTypeKind.Int32:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["int"]);


				case PrimitiveTypeKind.Int64:
					return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["bigint"]);


				case PrimitiveTypeKind.String:
					// An absent Unicode facet value counts as Unicode, and an absent FixedLength
					// value counts as not fixed.
					bool isUnicode = facets["Unicode"].Value == null || (bool)facets["Unicode"].Value;
					bool isFixedLength = (facets["FixedLength"].Value != null && (bool)facets["FixedLength"].Value);
					Facet maxLengthFacet = facets["MaxLength"];
					// A length counts as "max" when it is unbounded, unset, or above 4000 for
					// Unicode or 8000 otherwise. For example, MaxLength 5000 with Unicode becomes
					// varchar(4000), while 5000 without Unicode stays 5000.
					bool isMaxLength = (maxLengthFacet.IsUnbounded || maxLengthFacet.Value == null || ((int)maxLengthFacet.Value) >
									 ((isUnicode) ? 4000 : 8000));
					// Int32.MinValue is only a marker. Every branch below replaces it with 8000 or
					// 4000 whenever isMaxLength is set, so it never reaches a type usage.
					int maxLength = (isMaxLength ? Int32.MinValue : (int)maxLengthFacet.Value);

					if (!isUnicode)
					{
						TypeUsage useType;
						if (isFixedLength)
						{
							if (isMaxLength)
							{
								maxLength = 8000;
							}
							// Both non-Unicode branches use varchar. Fixed length is carried only
							// as a facet on the usage.
							useType = TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], false /*isUnicode*/, true /*isFixedLength*/, maxLength);
						}
						else
						{
							if (isMaxLength)
							{
								maxLength = 8000;
							}
							useType = TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], false /*isUnicode*/, false /*isFixedLength*/, maxLength);
						}
						return useType;
					}
					else
					{
						if (isMaxLength)
						{
							maxLength = 4000;
						}
						TypeUsage useType = TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true /*isUnicode*/, isFixedLength, maxLength);
						return useType;
					}


				default:
					throw new NotSupportedException(String.Format("There is no store type corresponding to the EDM type '{0}' of primitive type '{1}'", edmType.ToString(), primitiveType.PrimitiveTypeKind));
			}
		}

		/// <summary>
		///   Returns a ReadOnlyCollection{PrimitiveType} containing all of the store data types for this location.
		/// </summary>
		/// <returns>
		///   The supported store data types.
		/// </returns>
		/// <exception cref="T:System.NotSupportedException">
		///   The location does not support this method. For example, SQL Server 2005 does not return a ReadOnlyCollection for the SqlClient store location type.
		/// </exception>
		public override ReadOnlyCollection<PrimitiveType> GetStoreTypes()
		{
			return base.GetStoreTypes();
		}

		/// <summary>
		///   Gets the facet descriptions for the specified <see cref="T:System.Data.Metadata.Edm.EdmType" />.
		/// </summary>
		/// <returns>
		///   The facet descriptions for the specified <see cref="T:System.Data.Metadata.Edm.EdmType" />.
		/// </returns>
		/// <param name="edmType">The <see cref="T:System.Data.Metadata.Edm.EdmType" /> for which to return facet descriptions.</param>
		/// <exception cref="T:System.ArgumentNullException">edmType is null.</exception>
		/// <exception cref="T:System.ArgumentException">
		///   edmType is not a primitive type.
		/// </exception>
		/// <exception cref="T:System.NotSupportedException">
		///   There are no facet descriptions for the edmType.
		/// </exception>
		public override ReadOnlyCollection<FacetDescription> GetFacetDescriptions(EdmType edmType)
		{
			return base.GetFacetDescriptions(edmType);
		}

		/// <summary>
		///   Gets the name of the namespace targeted by this provider manifest.
		/// </summary>
		/// <returns>
		///   The name of the namespace targeted by this provider manifest.
		/// </returns>
		public override string NamespaceName
		{
			get { return this.m_namespace; }
		}

		/// <summary>
		///   Gets the store functions that correspond to functions in the conceptual model.
		/// </summary>
		/// <returns>
		///   The set of <see cref="T:System.Data.Metadata.Edm.EdmFunction" /> instances that correspond to functions in the conceptual model.
		/// </returns>
		public override ReadOnlyCollection<EdmFunction> GetStoreFunctions()
		{
			return base.GetStoreFunctions();
		}

		/// <summary>
		///   LINQ's Contains, StartsWith and EndsWith become LIKE with '~' escaping the pattern.
		/// </summary>
		public override bool SupportsEscapingLikeArgument(out char escapeCharacter)
		{
			escapeCharacter = '~';
			return true;
		}

		public override string EscapeLikeArgument(string argument)
		{
			return argument.Replace("~", "~~").Replace("%", "~%").Replace("_", "~_");
		}

		private XmlReader GetStoreSchemaDefinition()
		{
			// This resource name also has to match an embedded resource; the same holds for the
			// mapping file below.
			return XmlReader.Create(this.GetType().Assembly.GetManifestResourceStream("JallaRel.PostgreSql.Entity.StoreSchemaDefinition.ssdl"));
		}

		private XmlReader GetStoreSchemaMapping()
		{
			return XmlReader.Create(this.GetType().Assembly.GetManifestResourceStream("JallaRel.PostgreSql.Entity.StoreSchemaMapping.msl"));
		}

		internal static XmlReader CreateManifestReader(DbConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			// Any PgSqlConnection, including a subclass, is accepted, and the connection is used
			// only for this type check.
			if (!(connection is PgSqlConnection))
				throw new ArgumentException("Mapping_Provider_WrongConnectionType(typeof(PgSqlConnection))");

			// The resource name must match the embedded file's manifest name. If it does not,
			// GetManifestResourceStream returns null and XmlReader.Create throws.
			return XmlReader.Create(typeof(PgSqlProviderManifest).Assembly.GetManifestResourceStream("JallaRel.PostgreSql.Entity.ProviderManifest.xml"));
		}

	}
}
