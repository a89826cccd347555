/*
 * Collects the clauses of one SELECT statement as text blocks and renders them in SQL order.
 * Before writing, RenderSelect renames output columns whose names clash with names already
 * projected from the flagged aliases, using the translator's shared column-name counters. It then
 * raises the writer's indent and writes SELECT, FROM and any non-empty WHERE, GROUP BY and ORDER
 * BY. The rest goes to the subclass's RenderTail, and the indent is lowered again. Most block
 * getters create their block on first use, so callers can append without null checks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using JallaRel.Common;

namespace JallaRel.Common.Entity
{
	#region SelectStatement

	internal abstract class SelectStatement : ISqlFragment
	{
		private List<AliasSymbol> _selectedColumns;
		private List<AliasSymbol> _defaultColumns;
		private SqlTextBlock _groupBy;
		private bool _useDistinct;
		private bool _isOrdered;
		private SqlTextBlock _orderBy;
		private Dictionary<AliasSymbol, bool> _aliasFlags;
		private Dictionary<string, AliasSymbol> _aliasLookup;
		private bool _isFlattened;
		private SqlTextBlock _whereClause;
		private List<string> _columnNames;
		protected bool forceOrderBy;
		/// <summary>
		/// FROM and the select list exist from construction. The other blocks and lists are created
		/// lazily, except the alias lookup, which stays null until set.
		/// </summary>
		private SqlTextBlock _from = new SqlTextBlock();
		private SqlTextBlock _selectList = new SqlTextBlock();

		protected SelectStatement()
		{
		}

		protected abstract void RenderTail(IndentedSqlWriter writer, CommandTreeTranslator context);

		public void RenderSelect(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
			List<string> projectedOutputVars = null;
			// Names taken from flagged aliases: a composite gives the names of its extra aliases,
			// and any other alias gives its own current name.
			if (_aliasFlags != null && 0 < _aliasFlags.Count)
			{
				foreach (AliasSymbol column in _aliasFlags.Keys)
				{
					CompositeAlias composite = column as CompositeAlias;
					if (composite != null)
					{
						foreach (AliasSymbol extent in composite.GetExtraAliases())
						{
							if (projectedOutputVars == null)
								projectedOutputVars = new List<string>();
							projectedOutputVars.Add(extent.GetName());
						}
					}
					else
					{
						if (projectedOutputVars == null)
							projectedOutputVars = new List<string>();
						projectedOutputVars.Add(column.GetName());
					}
				}
			}

			// Selected columns win over the defaults; with neither, nothing is renamed.
			List<AliasSymbol> localVars = GetSelectedColumns() ?? _defaultColumns;
			if (localVars != null)
			{
				foreach (AliasSymbol outputVar in localVars)
				{
					// Example: "id" was already collected, its counter is 0 and "id1" is unused.
					// The column then renders as "id1", "id" goes to 1 and "id1" is registered
					// with 0. The original name must already be a key in GetAllColumnNames, or the
					// indexer throws KeyNotFoundException.
					if (projectedOutputVars != null && projectedOutputVars.Contains(outputVar.GetOriginalName()))
					{
						int t = context.GetAllColumnNames()[outputVar.GetOriginalName()];
						string newName;
						do
						{
							t++;
							newName = outputVar.GetOriginalName() + t.ToString(CultureInfo.InvariantCulture);
						} while (context.GetAllColumnNames().ContainsKey(newName));
						context.GetAllColumnNames()[outputVar.GetOriginalName()] = t;
						outputVar.SetName(newName);
						context.GetAllColumnNames()[newName] = 0;
					}
					if (projectedOutputVars == null)
						projectedOutputVars = new List<string>();
					// Adding each final name makes later columns in the same list clash with
					// earlier ones too. Renaming changes the symbols and the shared counters, so
					// each render pass takes fresh suffixes.
					projectedOutputVars.Add(outputVar.GetName());
				}
			}

			writer.SetIndentLevel(writer.GetIndentLevel() + 1);
			writer.Write("SELECT ");
			if (IsDistinct())
			{
				writer.Write("DISTINCT ");
			}
			if (_selectList == null || GetSelectList().IsEmpty())
			{
				writer.Write("*");
			}
			else
			{
				GetSelectList().Render(writer, context);
			}
			writer.WriteLine();

			writer.Write("FROM ");

			#region FromClause
			GetFromClause().Render(writer, context);
			#endregion

			// Checking the field first keeps rendering from creating empty blocks through the lazy
			// getters.
			if (_whereClause != null && !GetWhere().IsEmpty())
			{
				writer.WriteLine();
				writer.Write("WHERE ");
				GetWhere().Render(writer, context);
			}

			if (_groupBy != null && !GetGroupBy().IsEmpty())
			{
				writer.WriteLine();
				writer.Write("GROUP BY ");
				GetGroupBy().Render(writer, context);
			}

			if (_orderBy != null && !GetOrderBy().IsEmpty())
			{
				// The ORDER BY list is written only when the statement is marked ordered or the
				// subclass forces it; otherwise it is left out.
				if (forceOrderBy || (!forceOrderBy && IsOrdered()))
				{
					writer.WriteLine();
					writer.Write("ORDER BY ");
					GetOrderBy().Render(writer, context);
				}
			}
			// The tail is rendered inside the raised indent, after ORDER BY.
			RenderTail(writer, context);
			writer.SetIndentLevel(writer.GetIndentLevel() - 1);
		}

		void ISqlFragment.Render(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
			RenderSelect(writer, context);
		}

		internal List<AliasSymbol> GetSelectedColumns()
		{
			return _selectedColumns;
		}

		internal void SetSelectedColumns(List<AliasSymbol> value)
		{
			_selectedColumns = value;
		}

		internal SqlTextBlock GetFromClause()
		{
			return _from;
		}

		internal List<AliasSymbol> GetDefaultColumns()
		{
			if (_defaultColumns == null)
				_defaultColumns = new List<AliasSymbol>();
			return _defaultColumns;
		}

		internal SqlTextBlock GetGroupBy()
		{
			if (_groupBy == null)
				_groupBy = new SqlTextBlock();
			return _groupBy;
		}

		internal bool IsDistinct()
		{
			return _useDistinct;
		}

		internal void SetDistinct(bool value)
		{
			_useDistinct = value;
		}

		internal bool IsOrdered()
		{
			return _isOrdered;
		}

		internal void SetOrdered(bool value)
		{
			_isOrdered = value;
		}

		public SqlTextBlock GetOrderBy()
		{
			if (_orderBy == null)
				_orderBy = new SqlTextBlock();
			return _orderBy;
		}

		internal Dictionary<AliasSymbol, bool> GetAliasFlags()
		{
			if (_aliasFlags == null)
				_aliasFlags = new Dictionary<AliasSymbol, bool>();
			return _aliasFlags;
		}

		internal Dictionary<string, AliasSymbol> GetAliasLookup()
		{
			return _aliasLookup;
		}

		internal void SetAliasLookup(Dictionary<string, AliasSymbol> value)
		{
			_aliasLookup = value;
		}

		internal bool IsFlattened()
		{
			return _isFlattened;
		}

		internal void SetFlattened(bool value)
		{
			_isFlattened = value;
		}

		internal SqlTextBlock GetSelectList()
		{
			return _selectList;
		}

		public List<string> GetColumnNames()
		{
			if (_columnNames == null)
				_columnNames = new List<string>();
			return _columnNames;
		}

		internal SqlTextBlock GetWhere()
		{
			if (_whereClause == null)
				_whereClause = new SqlTextBlock();
			return _whereClause;
		}
	}
	#endregion
}
