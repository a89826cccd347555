/*
 * Keeps an ordered list of strings and nested fragments and renders them in that order. AddNewLine
 * stores "\r\n", which IndentedSqlWriter turns into a line break. Add accepts objects of any other
 * type, but they throw InvalidOperationException at render time.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics.CodeAnalysis;


namespace JallaRel.Common.Entity
{
	internal class SqlTextBlock : ISqlFragment
	{
		public void Add(object text)
		{
			_statements.Add(text);
		}

		public void AddNewLine()
		{
			_statements.Add("\r\n");
		}

		public void Clear()
		{
			_statements.Clear();
		}

		public void Render(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
			foreach(object statement in _statements)
			{
				if (statement is string)
					writer.Write((string)statement);
				else if (statement is ISqlFragment)
					((ISqlFragment)statement).Render(writer, context);
				else
					throw new InvalidOperationException();
			}
		}

		public bool IsEmpty()
		{
			return _statements.Count == 0;
		}


		private List<object> _statements = new List<object>();

	}


}
