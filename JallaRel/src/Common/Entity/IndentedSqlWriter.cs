/*
 * Wraps a StringBuilder as a writer that starts each line with as many tabs as the indent level.
 * The level starts at -1, so a first increment to 0 still writes no tabs, and a string of exactly
 * "\r\n" counts as a line break.
 */
using System.IO;
using System.CodeDom.Compiler;
using System.Text;
using System.Globalization;

namespace JallaRel.Common.Entity
{
	internal class IndentedSqlWriter : StringWriter
	{
		private bool _tabsPending;
		int _indent;

		public IndentedSqlWriter(StringBuilder sb)
			: base(sb, CultureInfo.InvariantCulture)
		{
			_indent = -1;
			_tabsPending = true;
		}

		public override void Write(string value)
		{
			if (value == "\r\n")
			{			
				base.WriteLine();
				_tabsPending = true;
				return;
			}
			if (_tabsPending)
			{
				if(_indent > 0) base.Write(new string('\t', _indent));
				_tabsPending = false;
			}
			base.Write(value);
		}

		public override void WriteLine()
		{
			base.WriteLine();			
			_tabsPending = true;
		}

		internal int GetIndentLevel()
		{
			return this._indent;
		}

		internal void SetIndentLevel(int value)
		{
			this._indent = value;
		}
	}
}
