using System.Data;
using System.Data.Common;

namespace JallaRel.Common
{
	#region DbParameterBase

	/// <summary>
	/// The base of every provider parameter: a plain holder of the parameter's settings.
	/// </summary>
	public abstract class DbParameterBase : DbParameter
	{
		public override DbType DbType { get; set; } = DbType.String;
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
		public override object Value { get; set; }

		public override void ResetDbType()
		{
			DbType = DbType.String;
		}
	}

	#endregion

	#region Utils

	internal static class Utils
	{
		/// <summary>
		/// Reads the digits from pos and leaves pos on the first character after them; no digits give 0.
		/// </summary>
		internal static int TryParseInt(string s, ref int pos)
		{
			int value = 0;
			while (pos < s.Length && char.IsDigit(s[pos]))
				value = value * 10 + (s[pos++] - '0');
			return value;
		}
	}

	#endregion
}
