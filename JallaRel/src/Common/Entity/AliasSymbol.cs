/*
 * Models named SQL aliases and the scopes that resolve them. An AliasSymbol keeps its original
 * name apart from the name it renders. On its first render it may take a numbered name from the
 * translator's shared extent-name counters, so two extents never print the same alias. AliasScope
 * stacks case-insensitive name tables and looks names up from the innermost one outward.
 * CompositeAlias groups column aliases and indexes them by original name, and FacetNames holds
 * facet name strings.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Data.SqlTypes;
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;

namespace JallaRel.Common.Entity
{
	#region AliasSymbol

	internal class AliasSymbol : ISqlFragment
	{
		/// <summary>
		/// Column aliases by name. The third constructor fills this map; otherwise GetAliasMap
		/// creates it empty and case-insensitive on first use.
		/// </summary>
		private Dictionary<string, AliasSymbol> _columns;
		private string _name;
		private bool _needsRename;
		private string _output;
		private bool _isExplicit;
		private TypeUsage _type;

		public AliasSymbol(string name, TypeUsage type)
		{
			_name = name;
			_output = name;
			SetTypeUsage(type);
		}

		public AliasSymbol(string name, TypeUsage type, Dictionary<string, AliasSymbol> columns)
		{
			_name = name;
			_output = name;
			SetTypeUsage(type);
			_columns = columns;
			// Symbols built with a column map are marked explicit; the two-argument constructor
			// leaves the flag false.
			SetExplicit(true);
		}

		public void Render(IndentedSqlWriter writer, CommandTreeTranslator context)
		{
			// The rename runs at most once, because the flag is cleared below. Example: extent
			// names hold "t" with count 0 and "t1" is free. Then nameUse becomes 1, "t" is stored
			// as 1, this symbol renders as "t1", and "t1" is registered with 0. A name not yet in
			// the table is kept as it is and registered with 0.
			if (NeedsRename())
			{
				int nameUse;
				if (context.GetAllExtentNames().TryGetValue(GetName(), out nameUse))
				{
					string newName;
					do
					{
						nameUse++;
						newName = GetName() + nameUse.ToString(CultureInfo.InvariantCulture);
					} while (context.GetAllExtentNames().ContainsKey(newName));
					// Storing the last used suffix under the original name makes the next symbol
					// with that name start its search past it.
					context.GetAllExtentNames()[GetName()] = nameUse;
					SetName(newName);
				}
				context.GetAllExtentNames()[GetName()] = 0;
				SetNeedsRename(false);
			}
			writer.Write(context.QuoteIdentifier(GetName()));
		}

		internal Dictionary<string, AliasSymbol> GetAliasMap()
		{
			if (_columns == null)
				_columns = new Dictionary<string, AliasSymbol>(StringComparer.OrdinalIgnoreCase);
			return _columns;
		}

		public string GetOriginalName()
		{
			return _name;
		}

		internal bool NeedsRename()
		{
			return _needsRename;
		}

		internal void SetNeedsRename(bool value)
		{
			_needsRename = value;
		}

		public string GetName()
		{
			return _output;
		}

		public void SetName(string value)
		{
			_output = value;
		}

		internal bool IsExplicit()
		{
			return _isExplicit;
		}

		internal void SetExplicit(bool value)
		{
			_isExplicit = value;
		}

		internal TypeUsage GetTypeUsage()
		{
			return _type;
		}

		internal void SetTypeUsage(TypeUsage type)
		{
			_type = type;
		}
	}

	#endregion

	#region FacetNames

	internal class FacetNames
	{
		public static readonly string FixedLengthFacet = "FixedLength";
		public static readonly string MaxLengthFacet = "MaxLength";
		public static readonly string NullableFacet = "Nullable";
		public static readonly string PrecisionFacet = "Precision";
		public static readonly string ScaleFacet = "Scale";
		public static readonly string UnicodeFacet = "Unicode";
	}

	#endregion

	#region AliasScope

	internal class AliasScope
	{
		List<Dictionary<string, AliasSymbol>> scopes = new List<Dictionary<string, AliasSymbol>>();

		internal void SetAlias(string name, AliasSymbol symbol)
		{
			// Needs at least one PushScope first; with an empty stack the index Count - 1 is -1
			// and the list throws. A repeated name in the same scope replaces the earlier symbol.
			scopes[scopes.Count - 1][name] = symbol;
		}

		internal void PushScope()
		{
			scopes.Add(new Dictionary<string, AliasSymbol>(StringComparer.CurrentCultureIgnoreCase));
		}

		internal void PopScope()
		{
			scopes.RemoveAt(scopes.Count - 1);
		}

		internal AliasSymbol FindAlias(string name)
		{
			// Searching from the last scope backwards lets an inner alias hide an outer one of the
			// same name; null means no scope has it.
			for (int i = scopes.Count - 1; i >= 0; i--)
			{
				if (scopes[i].ContainsKey(name))
				{
					return scopes[i][name];
				}
			}
			return null;
		}
	}

	#endregion	

	#region CompositeAlias

	internal class CompositeAlias : AliasSymbol
	{
		private List<AliasSymbol> _joinedAliases;
		private List<AliasSymbol> _childAliases;
		private List<AliasSymbol> _extraAliases;
		private bool _isComplete;
		private Dictionary<string, AliasSymbol> _aliasByName;

		public CompositeAlias(string name, TypeUsage type, List<AliasSymbol> columns)
			: base(name, type)
		{
			_joinedAliases = new List<AliasSymbol>();
			_childAliases = new List<AliasSymbol>();
			_extraAliases = new List<AliasSymbol>();
			_aliasByName = new Dictionary<string, AliasSymbol>(StringComparer.CurrentCultureIgnoreCase);
			// Each column goes into the child list and into the index by original name. A later
			// column with the same name, ignoring case, replaces the earlier one in the index, but
			// both stay in the child list.
			foreach (AliasSymbol column in columns)
			{
				_aliasByName[column.GetOriginalName()] = column;
				this.GetChildAliases().Add(column);
			}
		}

		internal List<AliasSymbol> GetJoinedAliases()
		{
			return _joinedAliases;
		}

		internal void SetJoinedAliases(List<AliasSymbol> value)
		{
			_joinedAliases = value;
		}

		internal List<AliasSymbol> GetChildAliases()
		{
			return _childAliases;
		}

		internal List<AliasSymbol> GetExtraAliases()
		{
			return _extraAliases;
		}

		internal void SetExtraAliases(List<AliasSymbol> value)
		{
			_extraAliases = value;
		}

		internal bool IsComplete()
		{
			return _isComplete;
		}

		internal void SetComplete(bool value)
		{
			_isComplete = value;
		}

		internal Dictionary<string, AliasSymbol> GetAliasByName()
		{
			return _aliasByName;
		}
	}

	#endregion
}
