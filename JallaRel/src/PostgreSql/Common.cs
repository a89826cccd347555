using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using JallaRel.PostgreSql;

namespace JallaRel.PostgreSql
{
	#region name utils

	/// <summary>
	/// Holds PostgreSQL naming helpers and the marker tags used by the provider; the tag constants
	/// begin with the same marker text as ProviderMarker in the base class.
	/// </summary>
	internal class PostgreSqlSchemaHelper : JallaRel.Common.Entity.MetaDataRegistry
	{
		internal const string ReturningGuidTag = "{BFD32F32-EEE4-4826-9725-C489B0EE1ACC}{90E2E41D-F88B-4691-8396-425B6AB8F575 RETURNING}";

		internal const string RefCursorType = "refcursor";
		internal const string ReturningRefCursorType = "returning refcursor";

		internal const string RecordType = "record";
		internal const string ReturningRecordType = "returning record";

		internal const string RefCursorTypeTag = "{BFD32F32-EEE4-4826-9725-C489B0EE1ACC}{refcursor}";
		internal const string ReturningRefCursorTypeTag = "{BFD32F32-EEE4-4826-9725-C489B0EE1ACC}{returning refcursor}";

		/// <summary>
		/// Returns false for a name already wrapped in backticks or double quotes, and true for a
		/// name with surrounding whitespace, a keyword (compared in upper case), any upper-case
		/// letter, any character other than a letter, digit, '_' or '$', or a leading digit; for
		/// example "Orders" and "1abc" need quotes, "order_id" does not. A null name throws
		/// ArgumentNullException.
		/// </summary>
		public static bool NeedsQuotes( string name )
		{
			if( name == null )
				throw new ArgumentNullException( "name" );

			int length = name.Length;

			if( length > 2 )
			{
				if( ( name[ 0 ] == '`' && name[ length - 1 ] == '`' )
				 || ( name[ 0 ] == '"' && name[ length - 1 ] == '"' ) )
					return false;
			}

			char B = '`';
			char Q = '"';

			char ch = '\0';

			// Trimming and comparing with the original detects leading or trailing whitespace,
			// which only a quoted identifier can keep.
			string trim = name.Trim();

			// контрольные символы обязательны для quoted
			if( trim != name )
				return true;

			// есть зарезервированное слово в любом регистре - только quoted
			if( JallaRel.PostgreSql.PgSqlKeywords.KeywordsHash[ trim.ToUpper() ] != null )
				return true;

			  // Since trim equals name at this point, the length is unchanged; it is re-read from
			  // the trimmed text.
			  length = trim.Length;

			if( length > 0 )
			{
				// если не "пустой" идентификатор
				if( trim[ 0 ] != B || trim[ length - 1 ] != B )
				{
					if( trim[ 0 ] != Q || trim[ length - 1 ] != Q )
					{
						// все остальные случаи - quoted
						if( trim.ToLower() != trim )
							return true;

						bool isAllNumbers = true;

						for( int i = 0; i < length; i++ )
						{
							ch = trim[ i ];

							if( isAllNumbers && !char.IsDigit( ch ) )
								isAllNumbers = false;

							// char.IsLetterOrDigit also accepts non-ASCII letters, so a lower-case
							// accented name does not need quotes on this test alone.
							if( !char.IsLetterOrDigit( ch ) && ch != '_' && ch != '$' )
								return true;
						}

						// A name made only of digits, such as "123", or starting with one, such as
						// "1abc", must be quoted.
						if( isAllNumbers || char.IsDigit( trim[ 0 ] ) )
							return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Applies the same wrapper test as the start of NeedsQuotes; because the length must
		/// exceed 2, a bare pair such as "" counts as not quoted, and null returns false instead of
		/// throwing.
		/// </summary>
		public static bool IsQuoted( string name )
		{
			if( name == null )
				return false;

			int length = name.Length;

			if( length > 2 )
			{
				if( ( name[ 0 ] == '`' && name[ length - 1 ] == '`' )
					|| ( name[ 0 ] == '"' && name[ length - 1 ] == '"' ) )
					return true;
			}

			return false;
		}


		/// <summary>
		/// A name that needs quotes is wrapped unchanged, keeping its case, for example "Orders"
		/// becomes "Orders" in double quotes; any other name is lower-cased.
		/// </summary>
		public static string FormatIdentifier( string name )
		{
			if( NeedsQuotes( name ) )
				return "\"" + name + "\"";

			return name.ToLower();
		}

		/// <summary>
		/// Matching is case-insensitive, so "INT4" gives "int", but an unmatched type is returned
		/// with its original casing; a null type throws on ToLower.
		/// </summary>
		public static string NormalizeTypeName( string type )
		{
			switch( type.ToLower() )
			{
				case "int4":
				case "integer":
					return "int";
				case "int2":
					return "smallint";
				case "int8":
					return "bigint";
				case "float4":
					return "float";
				case "float8":
					return "double precision";
				case "bool":
					return "boolean";
				case "bit varying":
					return "varbit";
				default:
					return type;
			}		
		}

		/// <summary>
		/// Returns true only for the seven listed names, compared case-insensitively.
		/// </summary>
		public static bool IsGeometricType( string type )
		{
			switch( type.ToLower() )
			{
				case "box":
				case "bytea":
				case "circle":
				case "line":
				case "lseg":
				case "macaddr":
				case "point":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Turns a server version string into a Version-parsable "major.minor.release" text.
		/// </summary>
		internal static string ParseServerVersion( string sVersion )
		{
			if( sVersion == null )
				throw new InvalidOperationException();

			// The version number is taken as the text between the first and second space, for
			// example "PostgreSQL 8.3.7 on x" gives "8.3.7"; with fewer than two spaces the length
			// passed to Substring is negative and it throws.
			int pos = sVersion.IndexOf( ' ' );
			int pos2 = sVersion.IndexOf( ' ', pos + 1 );
			sVersion = sVersion.Substring( pos + 1, pos2 - pos - 1 );
			pos = 0;

			
			int major = JallaRel.Common.Utils.TryParseInt( sVersion, ref pos );
			// pos is shared by reference across the three parses, and each increment steps over
			// one separator character between the numeric parts.
			pos++;
			int minor = JallaRel.Common.Utils.TryParseInt( sVersion, ref pos );
			pos++;
			int release = JallaRel.Common.Utils.TryParseInt( sVersion, ref pos );

			// Each part is padded to two digits, so 8, 3 and 7 give "08.03.07", which the Version
			// constructor reads back as 8.3.7.
			return major.ToString( "00" ) + "." + minor.ToString( "00" ) + "." + release.ToString( "00" );
		}



	#endregion
	}
}

namespace JallaRel.Common.Entity
{
	internal class MetaDataRegistry
	{
		internal const string ProviderMarker = "{BFD32F32-EEE4-4826-9725-C489B0EE1ACC}";

		/// <summary>
		/// Because each search resumes one character after the previous match, two markers in the
		/// text give three passes (two matches and a final -1) and a result of 2; a null text
		/// throws.
		/// </summary>
		internal static int CountMarkerOccurrences( string text )
		{
			const string UID = ProviderMarker;
			int pos = -1;
			int count = 0;

			// The first search starts at index 0; the final search that returns -1 still passes
			// through the loop once, so one extra count is removed afterwards.
			do
			{
				pos = text.IndexOf( UID, pos + 1 );
				count++;
			}
			while( pos > -1 );
			count--;

			return count;
		}

		/// <summary>
		/// These names are set once by the static constructor but stay writable and shared by every
		/// caller; TablesSchemaName matches the first entry of TableSchemaNames, and
		/// RoutineParameterSchemaNames contains both RoutineSchemaNames entries.
		/// </summary>
		internal static string TablesSchemaName;
		internal static string ViewsSchemaName;
		internal static List<string> RoutineSchemaNames;
		internal static List<string> TableSchemaNames;
		internal static List<string> RoutineParameterSchemaNames;

		static MetaDataRegistry() {
			TablesSchemaName = "STables {C996CB0C-E37A-4f55-88AD-181F1989094D}";
			ViewsSchemaName = "SViews {0B22944E-0F7B-48be-89B5-743B50E1FC06}";
			RoutineSchemaNames = new List<string>(new string[] { "SFunctions {18745F30-3BD4-4634-BECA-2AB086E94CBF}", "SProcedures {DCD84126-8BC2-4d7d-8E0B-25B9C21BE43E}" });
			TableSchemaNames = new List<string>(new string[] { "STables {C996CB0C-E37A-4f55-88AD-181F1989094D}", "STableColumns {4D35D67E-B0EE-45e6-BA55-3238B93342FB}", "SViewColumns {02C89419-DB97-4abb-9F1A-6B313FAE7866}", "SConstraints {B3F70AEA-8CC8-4da8-8008-2FFF4B9C1461}", "SConstraintColumns {F2DCFD5C-8B38-4e6c-92A5-34493F5A9237}", "SViewConstraintColumns {5AA2F6A5-AA81-4724-8593-55D34067FFEC}" });
			RoutineParameterSchemaNames = new List<string>(new string[] { "SFunctions {18745F30-3BD4-4634-BECA-2AB086E94CBF}", "SFunctionParameters {EE0BB03D-BAD4-4a14-80A9-54E25996D5B5}", "SProcedureParameters {E21FF9A3-01B6-4e55-8EE6-C7DA75906698}", "SProcedures {DCD84126-8BC2-4d7d-8E0B-25B9C21BE43E}" });
		}
		/// <summary>
		/// Uses ordinal, case-sensitive substring tests and stops at the first missing item; an
		/// empty list returns true.
		/// </summary>
		internal static bool ContainsAllItems( string s, List<string> list )
		{
			bool bReturn = true;

			foreach( string item in list )
			{
				if( !s.Contains( item ) )
				{
					bReturn = false;
					break;
				}
			}

			return bReturn;
		}
	}

}

namespace JallaRel.PostgreSql.Entity
{
	/// <summary>
	/// Reads the server version from a connection, accepts only 8.0 and later, and exposes both the
	/// mapped enum value and its storage name.
	/// </summary>
	internal class PostgreSqlProviderManifest : JallaRel.Common.Entity.ServerInfoBase
	{
		#region storages struct

		internal const string ProviderStorageName = "PostgreSql";
		internal const string Version80Name = "PostgreSQL8";
		internal const string Version81Name = "PostgreSQL81";
		internal const string Version82Name = "PostgreSQL82";
		internal const string Version83Name = "PostgreSQL83";

		#endregion

		private PostgreSqlVersion m_PgSqlVersion;

		public PostgreSqlProviderManifest( PgSqlConnection conn )
		{
			Init( conn, false );
		}

		public PostgreSqlProviderManifest( PgSqlConnection conn, bool raiseErrors )
		{
			Init( conn, raiseErrors );
		}

		/// <summary>
		/// The steps must run in this order: fetch the raw version text, reduce it to
		/// "major.minor.release", build a Version, map it to the enum, then reject Version6 and
		/// Version7 before setting serverVersionText. A major version below 6 already throws
		/// ArgumentException inside ToStorageVersion.
		/// </summary>
		private void Init( PgSqlConnection conn, bool raiseErrors )
		{
			string sServerVersion = GetServerVersion( conn );
			string sVersion = PostgreSqlSchemaHelper.ParseServerVersion( sServerVersion );
			serverVersion = new Version( sVersion );
			m_PgSqlVersion = ToStorageVersion( serverVersion );
			if( !IsKnownVersion( m_PgSqlVersion ) )
			{
				string sError = "Entity framework is supported for PostgreSQL Server version 8.0 or higher";
				// The message box is shown only when raiseErrors is set; the exception is thrown
				// either way.
				if( raiseErrors )
					MessageBox.Show( sError, "Devart", MessageBoxButtons.OK, MessageBoxIcon.Error );

				throw new NotSupportedException( sError );
			}
			serverVersionText = GetStorageName( m_PgSqlVersion );
		}

		/// <summary>
		/// Version6 and Version7 have no storage name and reach the ArgumentException.
		/// </summary>
		internal static string GetStorageName( PostgreSqlVersion version )
		{
			switch( version )
			{

				case PostgreSqlVersion.Version80:
					return PostgreSqlProviderManifest.Version80Name;
				case PostgreSqlVersion.Version81:
					return PostgreSqlProviderManifest.Version81Name;
				case PostgreSqlVersion.Version82:
					return PostgreSqlProviderManifest.Version82Name;
				case PostgreSqlVersion.Version83:
					return PostgreSqlProviderManifest.Version83Name;
				case PostgreSqlVersion.Version8Later:
					return PostgreSqlProviderManifest.ProviderStorageName;
			}
			throw new ArgumentException( "Could not determine storage version; a valid storage connection or a version hint is required." );
		}
		/// <summary>
		/// A major of 8 with minor 4 or more, and any major above 8 such as 9.1, map to
		/// Version8Later; a major below 6 throws.
		/// </summary>
		internal static PostgreSqlVersion ToStorageVersion( Version version )
		{
			if( version.Major == 6 ) return PostgreSqlVersion.Version6;
			if( version.Major == 7 ) return PostgreSqlVersion.Version7;
			if( version.Major == 8 )
			{
				if( version.Minor == 0 ) return PostgreSqlVersion.Version80;
				if( version.Minor == 1 ) return PostgreSqlVersion.Version81;
				if( version.Minor == 2 ) return PostgreSqlVersion.Version82;
				if( version.Minor == 3 ) return PostgreSqlVersion.Version83;
			}
			if( version.Major >= 8 ) return PostgreSqlVersion.Version8Later;

			throw new ArgumentException( "Could not determine storage version; a valid storage connection or a version hint is required." );
		}

		/// <summary>
		/// The inverse of GetStorageName, using case-sensitive matches, so GetStorageName followed
		/// by this call returns the same value for every known version.
		/// </summary>
		internal static PostgreSqlVersion ParseStorageVersion( string serverVersion )
		{
			if( !String.IsNullOrEmpty( serverVersion ) )
			{
				switch( serverVersion )
				{
					case Version80Name:
						return PostgreSqlVersion.Version80;
					case Version81Name:
						return PostgreSqlVersion.Version81;
					case Version82Name:
						return PostgreSqlVersion.Version82;
					case Version83Name:
						return PostgreSqlVersion.Version83;
					case ProviderStorageName:
						return PostgreSqlVersion.Version8Later;
				}
			}
			throw new ArgumentException( "Could not determine storage version; a valid version hint is required." );
		}

		internal static bool IsKnownVersion( PostgreSqlVersion version )
		{
			return version == PostgreSqlVersion.Version80
				|| version == PostgreSqlVersion.Version81
				|| version == PostgreSqlVersion.Version82
				|| version == PostgreSqlVersion.Version83
				|| version == PostgreSqlVersion.Version8Later;
		}

		public PostgreSqlVersion StorageVersion
		{
			get
			{
				return m_PgSqlVersion;
			}
		}

		/// <summary>
		/// Version8Later counts as 8.2 or later, so any 9.x server also returns true.
		/// </summary>
		public bool IsVersion82OrLater
		{
			get
			{
				return m_PgSqlVersion == PostgreSqlVersion.Version82 || m_PgSqlVersion == PostgreSqlVersion.Version83 || m_PgSqlVersion == PostgreSqlVersion.Version8Later;
			}
		}
	}
}


namespace JallaRel.Common.Entity
{
	internal class ServerInfoBase
	{
		/// <summary>
		/// Both fields are filled by a derived class, in PostgreSqlProviderManifest by Init.
		/// </summary>
		protected Version serverVersion;
		protected string serverVersionText;

		/// <summary>
		/// Opens the connection only if it is not already open, and the finally block closes it
		/// only in that case, even when reading ServerVersion throws; if Open itself throws,
		/// nothing is closed and the exception propagates.
		/// </summary>
		internal static string GetServerVersion( DbConnection conn )
		{
			string serverVersion = "";
			bool bOpened = false;

			try
			{
				if( conn.State != ConnectionState.Open )
				{
					conn.Open();
					bOpened = true;
				}
				serverVersion = conn.ServerVersion;

			}
			finally
			{
				if( bOpened ) conn.Close();
			}
			return serverVersion;
		}

		public Version ServerVersion
		{
			get
			{
				return serverVersion;
			}
		}

		public string ServerVersionText
		{
			get
			{
				return serverVersionText;
			}
		}
	}
}
