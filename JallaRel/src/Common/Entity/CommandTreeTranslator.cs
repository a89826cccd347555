/*
 * Translates an Entity Framework query command tree into SELECT text with PostgreSQL-style casts
 * and LATERAL joins, returning one ISqlFragment per visited node. Relational nodes (scan, filter,
 * project, sort, group, join, apply and set operations) build or extend SelectStatement objects.
 * Scalar nodes return text blocks, alias symbols or alias pairs, which are stitched into the
 * clause being filled. During the walk, shared state says which statement is being written (a
 * stack), whether the parent is a join input (a stack) and which alias each binding variable names
 * (a scoped map), and each BeginClause must be closed by EndClause. Subclasses supply quoting,
 * statement creation, function maps, casts and parameter typing, and the nested command and reader
 * classes wrap a provider command and reader so each column value passes through ReadValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;
using JallaRel.Common;
using JallaRel.PostgreSql.Entity;

namespace JallaRel.Common.Entity
{
	#region CommandTreeTranslator

	/// <summary>
	/// Turns a query command tree into one SELECT statement built of SQL fragments.
	/// </summary>
	internal abstract class CommandTreeTranslator : DbExpressionVisitor<ISqlFragment>
	{
		/// <summary>
		/// Signature of a function-map entry. It receives the translator so it can visit the call's
		/// arguments itself, and it returns the SQL for the whole call.
		/// </summary>
		internal delegate ISqlFragment SqlFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression);

		/// <summary>
		/// Keys are lower-case canonical function names, because Visit(DbFunctionExpression) looks
		/// them up with ToLowerInvariant. The map is filled by the subclass in
		/// InitializeFunctionMaps, and a handler found here takes precedence over
		/// _toUpperOrToLowerMethodMapping.
		/// </summary>
		protected Dictionary<string, SqlFunctionHandler> _functionMapping;
		/// <summary>
		/// Maps a lower-case canonical function name to the name to emit instead. It is consulted
		/// only when _functionMapping has no handler for the name, and the arguments are still
		/// written unchanged in their parentheses.
		/// </summary>
		protected Dictionary<string, string> _toUpperOrToLowerMethodMapping;
		/// <summary>
		/// Its top is the statement a clause is currently writing into. Variable references may
		/// only be visited while one is pushed, because Stack.Peek throws InvalidOperationException
		/// on an empty stack.
		/// </summary>
		private Stack<SelectStatement> _selectStatements = new Stack<SelectStatement>();
		/// <summary>
		/// Holds one entry per join input being visited. True lets that input write into the
		/// enclosing join's statement instead of building its own; an empty stack means no join is
		/// being visited.
		/// </summary>
		private Stack<bool> _isParentAJoin = new Stack<bool>();
		/// <summary>
		/// Case-insensitive name set whose values are always 0. AddColumn records every column name
		/// it writes in a select list here.
		/// </summary>
		private Dictionary<string, int> _allExtentNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Case-insensitive name set. DefineOutputColumn records here the name of every alias it
		/// writes after AS in a FROM clause.
		/// </summary>
		private Dictionary<string, int> _allColumnNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Maps binding variable names to alias symbols. PushScope and PopScope bracket each
		/// clause, so a variable bound inside a clause stops resolving once the clause ends.
		/// </summary>
		private AliasScope _aliasScope = new AliasScope();

		protected CommandTreeTranslator()
		{
			// A virtual call from the base constructor: the override runs after the derived
			// class's field initializers but before its constructor body, so it must not depend on
			// anything that body sets.
			InitializeFunctionMaps();
		}

		/// <summary>
		/// Quotes one name for the target dialect. It is used for schema, table, column and output
		/// names.
		/// </summary>
		internal abstract string QuoteIdentifier(string identifier);

		/// <summary>
		/// A fresh, empty statement of the dialect's type. IsCompatible reads LIMIT/OFFSET only
		/// when the statement is a PgSqlSelectStatement.
		/// </summary>
		protected abstract SelectStatement CreateStatement();

		protected abstract void InitializeFunctionMaps();

		/// <summary>
		/// Called by InitializeParameter after DbTypeMapper.ConfigureParameter, so it can refine or
		/// override what that shared setup chose.
		/// </summary>
		protected abstract void ApplyParameterType(DbParameterBase parameter, TypeUsage type);

		/// <summary>
		/// Writes into sql the cast of value to type. Visit(DbCastExpression) passes value already
		/// wrapped in parentheses.
		/// </summary>
		protected abstract void AppendCastExpression(SqlTextBlock sql, object value, TypeUsage type);

		/// <summary>
		/// Returns the live dictionary, not a copy, so callers see everything the walk has recorded
		/// so far.
		/// </summary>
		internal Dictionary<string, int> GetAllExtentNames()
		{
			return _allExtentNames;
		}

		internal Dictionary<string, int> GetAllColumnNames()
		{
			return _allColumnNames;
		}

		private SelectStatement CurrentStatement()
		{
			return _selectStatements.Peek();
		}

		/// <summary>
		/// False when no join input is being visited; otherwise the flag pushed for the innermost
		/// join input.
		/// </summary>
		private bool IsParentAJoin()
		{
			return _isParentAJoin.Count != 0 && _isParentAJoin.Peek();
		}

		/// <summary>
		/// The SELECT text; typeNames gets the EDM primitive type name of each result column.
		/// </summary>
		internal string GenerateSql(DbQueryCommandTree tree, out List<string> typeNames)
		{
			// The root is turned into a statement with default columns added, so a query without
			// an explicit projection still lists every column.
			SelectStatement select = VisitAsSqlSelectExpression(tree.Query, true);
			StringBuilder builder = new StringBuilder(1024);
			// The writer is disposed before builder is read, so all rendered text is in the
			// builder when ToString runs.
			using (IndentedSqlWriter writer = new IndentedSqlWriter(builder))
				select.RenderSelect(writer, this);
			typeNames = new List<string>();
			// Type names follow the order of the result row's properties, one entry per property.
			foreach (EdmProperty column in GetProperties(DbTypeMapper.GetEdmValueTypeUsage(tree.Query.ResultType)))
			{
				PrimitiveType type = column.TypeUsage.EdmType as PrimitiveType;
				// A non-primitive column gets an empty string, so the list still holds one entry
				// per column. Example: a row (Int32 Id, String Name) gives ["Int32", "String"].
				typeNames.Add(type == null ? string.Empty : type.PrimitiveTypeKind.ToString());
			}
			return builder.ToString();
		}

		/// <summary>
		/// The CLR type of each column of a returning expression, in order.
		/// </summary>
		internal List<Type> GetResultTypes(DbExpression returning)
		{
			List<Type> types = new List<Type>();
			// Each column's EdmType is cast to PrimitiveType, so a non-primitive column throws
			// InvalidCastException here.
			foreach (EdmProperty column in GetProperties(returning.ResultType))
				types.Add(((PrimitiveType)column.TypeUsage.EdmType).ClrEquivalentType);
			return types;
		}

		internal void InitializeParameter(DbParameterBase parameter, KeyValuePair<string, TypeUsage> queryParameter)
		{
			// The tree's parameter name is used unchanged. Visit(DbParameterReferenceExpression)
			// writes that same name after ':' in the SQL, so the two match.
			parameter.ParameterName = queryParameter.Key;
			DbTypeMapper.ConfigureParameter(parameter, queryParameter.Value);
			ApplyParameterType(parameter, queryParameter.Value);
		}

		private static IEnumerable<EdmProperty> GetProperties(TypeUsage type)
		{
			// Only EdmProperty members count; other members are skipped. A type that is not
			// structural, such as a primitive, makes the cast throw.
			return ((StructuralType)type.EdmType).Members.OfType<EdmProperty>();
		}

		protected static string EscapeSingleQuote(string text)
		{
			// Doubles each quote and wraps the result in quotes: O'Brien becomes 'O''Brien'. A
			// null text throws.
			return "'" + text.Replace("'", "''") + "'";
		}

		#region Statements

		/// <summary>
		/// Whether the select can take a clause of this kind without being wrapped in a new one.
		/// </summary>
		internal bool IsCompatible(SelectStatement select, DbExpressionKind kind)
		{
			PgSqlSelectStatement statement = select as PgSqlSelectStatement;
			// Only a PgSqlSelectStatement carries LIMIT/OFFSET here; any other statement type
			// counts as having neither.
			LimitOffsetClause limit = statement == null ? null : statement.GetLimitOffset();
			// Plain means the statement still passes its input's columns through, with no
			// projection or grouping yet.
			bool plain = select.GetSelectList().IsEmpty() && select.GetGroupBy().IsEmpty();
			switch (kind)
			{
				case DbExpressionKind.Distinct:
					// DISTINCT is evaluated before ORDER BY and LIMIT in SQL, so adding it to a
					// sorted or limited statement would change which rows are kept; such a
					// statement is wrapped first.
					return limit == null && select.GetOrderBy().IsEmpty();
				case DbExpressionKind.Filter:
					// A second WHERE is not merged into an existing one. An existing WHERE,
					// projection, grouping or limit forces a wrapping select, so the new filter
					// applies to that result.
					return plain && select.GetWhere().IsEmpty() && limit == null;
				case DbExpressionKind.GroupBy:
					return plain && select.GetOrderBy().IsEmpty() && limit == null;
				case DbExpressionKind.Limit:
				case DbExpressionKind.Element:
					// A LIMIT may join an existing OFFSET, but not a second LIMIT. Example:
					// Skip(5) then Take(10) gives OFFSET 5 LIMIT 10 in one statement, while
					// Take(10) then Take(3) wraps.
					return limit == null || limit.Limit() == null;
				case DbExpressionKind.Project:
					return plain && !select.IsDistinct();
				case DbExpressionKind.Skip:
				case DbExpressionKind.Sort:
					// A new ordering or skip needs a statement with no ORDER BY, DISTINCT or
					// limit, so that it applies to all input rows.
					return plain && select.GetOrderBy().IsEmpty() && !select.IsDistinct() && limit == null;
				default:
					// Callers must pass only the kinds listed above.
					throw new InvalidOperationException();
			}
		}

		internal SelectStatement VisitAsSqlSelectExpression(DbExpression expression, string varName, TypeUsage varType, out AliasSymbol fromSymbol)
		{
			// A fragment that is not a statement (a scan, a set operation, a scalar subquery text)
			// becomes the FROM of a new statement.
			ISqlFragment fragment = expression.Accept(this);
			SelectStatement result = fragment as SelectStatement;
			if (result == null)
			{
				result = CreateStatement();
				WrapFrom(result, fragment, expression);
			}
			// No extent yet gives a new alias named varName. One extent is reused, so the input
			// keeps its alias.
			List<AliasSymbol> extents = result.GetDefaultColumns();
			if (extents.Count == 0)
				fromSymbol = new AliasSymbol(varName, varType);
			else if (extents.Count == 1)
				fromSymbol = extents[0];
			else
			{
				// Several extents (a flattened join) collapse into one composite named varName
				// that keeps the children and the join's selected columns. The extent list is then
				// replaced by just that composite. Example: a join of a and b bound as j leaves
				// extents [j] with children [a, b].
				CompositeAlias join = new CompositeAlias(varName, varType, extents);
				join.SetExtraAliases(result.GetSelectedColumns());
				fromSymbol = join;
				extents.Clear();
				extents.Add(fromSymbol);
			}
			return result;
		}

		internal SelectStatement VisitAsSqlSelectExpression(DbExpression expression, bool addDefaultColumns)
		{
			SelectStatement result;
			switch (expression.ExpressionKind)
			{
				// These kinds always return a statement whose columns they control, so they are
				// visited directly, without an extra alias.
				case DbExpressionKind.Project:
				case DbExpressionKind.Filter:
				case DbExpressionKind.GroupBy:
				case DbExpressionKind.Sort:
					result = (SelectStatement)expression.Accept(this);
					break;
				default:
					AliasSymbol fromSymbol;
					// Any other root is bound to the name "c" in a scope of its own, which is
					// popped once its alias is defined.
					_aliasScope.PushScope();
					TypeUsage type = DbTypeMapper.GetEdmValueTypeUsage(expression.ResultType);
					result = VisitAsSqlSelectExpression(expression, "c", type, out fromSymbol);
					DefineOutputColumn(result, "c", fromSymbol, true);
					_aliasScope.PopScope();
					break;
			}
			// Runs only when nothing was projected: every column of every extent is then listed,
			// so the SELECT is never empty.
			if (addDefaultColumns && result.GetSelectList().IsEmpty())
				AddDefaultColumns(result);
			return result;
		}

		private static void WrapFrom(SelectStatement result, ISqlFragment fragment, DbExpression expression)
		{
			// A scan's table name goes into FROM bare. Anything else becomes a parenthesized
			// derived table, e.g. " (SELECT ... UNION ALL SELECT ...)".
			if (expression.ExpressionKind == DbExpressionKind.Scan)
			{
				result.GetFromClause().Add(fragment);
				return;
			}
			result.GetFromClause().Add(" (");
			result.GetFromClause().Add(fragment);
			result.GetFromClause().Add(")");
		}

		/// <summary>
		/// Wraps the old statement as the FROM of a new one.
		/// </summary>
		internal SelectStatement CreateNewSelectExpression(SelectStatement oldStatement, string varName, TypeUsage varType, out AliasSymbol fromSymbol)
		{
			// Computed before wrapping because AliasOf may append default columns to
			// oldStatement's select list, and those columns must be there when the old statement
			// is rendered inside the new FROM.
			fromSymbol = AliasOf(oldStatement, varName, varType, false);
			SelectStatement select = CreateStatement();
			// Produces "(old\n) " with no alias yet. The caller adds " AS alias" through
			// DefineOutputColumn.
			select.GetFromClause().Add("(");
			select.GetFromClause().Add(oldStatement);
			select.GetFromClause().AddNewLine();
			select.GetFromClause().Add(") ");
			return select;
		}

		/// <summary>
		/// The alias of a select used as the FROM of another; a join keeps its extents behind it.
		/// </summary>
		private AliasSymbol AliasOf(SelectStatement select, string varName, TypeUsage varType, bool isJoin)
		{
			// Only a statement without a select list has its columns chosen here; a projected
			// statement has already named its columns.
			if (select.GetSelectList().IsEmpty())
			{
				List<AliasSymbol> columns = AddDefaultColumns(select);
				// For a non-join input, a composite as the first extent means the statement was
				// built over a join.
				CompositeAlias oldJoin = isJoin ? null : select.GetDefaultColumns()[0] as CompositeAlias;
				if (isJoin || oldJoin != null)
				{
					// The new composite keeps the original extents (or the old composite's
					// children) and records the columns just listed. SetComplete makes
					// Visit(DbPropertyExpression) reach columns through this outer alias as
					// AliasPair, instead of through inner extent names.
					CompositeAlias join = new CompositeAlias(varName, varType, oldJoin == null ? select.GetDefaultColumns() : oldJoin.GetChildAliases());
					join.SetComplete(true);
					join.SetJoinedAliases(columns);
					if (oldJoin != null)
						join.SetExtraAliases(oldJoin.GetExtraAliases());
					return join;
				}
			}
			// A flattened statement hands its alias lookup to the new symbol; otherwise the symbol
			// is plain.
			return select.IsFlattened() ? new AliasSymbol(varName, varType, select.GetAliasLookup()) : new AliasSymbol(varName, varType);
		}

		internal void DefineOutputColumn(SelectStatement select, string varName, AliasSymbol fromSymbol, bool addToScope)
		{
			List<AliasSymbol> extents = select.GetDefaultColumns();
			// The alias is written only if it is not already the first extent. This way
			// BeginClause, re-defining a symbol that VisitAsSqlSelectExpression reused, does not
			// emit " AS x" a second time.
			if (extents.Count == 0 || extents[0] != fromSymbol)
			{
				extents.Add(fromSymbol);
				select.GetFromClause().Add(" AS ");
				select.GetFromClause().Add(fromSymbol);
				_allColumnNames[fromSymbol.GetName()] = 0;
			}
			// With addToScope false, as for the Distinct wrapper, no variable reference can
			// resolve to this alias.
			if (addToScope)
				_aliasScope.SetAlias(varName, fromSymbol);
		}

		private List<AliasSymbol> AddDefaultColumns(SelectStatement select)
		{
			List<AliasSymbol> columns = new List<AliasSymbol>();
			Dictionary<string, AliasSymbol> names = new Dictionary<string, AliasSymbol>(StringComparer.OrdinalIgnoreCase);
			// Starts with ", " when columns are already listed, so appended columns continue the
			// list.
			string separator = select.GetSelectList().IsEmpty() ? "" : ", ";
			// names is created per call, so duplicate names are detected only among columns added
			// in this call.
			foreach (AliasSymbol symbol in select.GetDefaultColumns())
				AddColumns(select, symbol, columns, names, ref separator);
			return columns;
		}

		private void AddColumns(SelectStatement select, AliasSymbol symbol, List<AliasSymbol> columns, Dictionary<string, AliasSymbol> names, ref string separator)
		{
			CompositeAlias join = symbol as CompositeAlias;
			// An incomplete join has not been flattened yet. The code recurses into each child
			// whose type is structured, and skips primitive or untyped children.
			if (join != null && !join.IsComplete())
			{
				foreach (AliasSymbol extent in join.GetChildAliases())
				{
					if (extent.GetTypeUsage() != null && !(extent.GetTypeUsage().EdmType is PrimitiveType))
						AddColumns(select, extent, columns, names, ref separator);
				}
			}
			else if (join != null)
			{
				// A complete join already knows its column aliases, so each one is written as
				// join.column.
				foreach (AliasSymbol column in join.GetJoinedAliases())
				{
					select.GetSelectList().Add(separator);
					select.GetSelectList().Add(symbol);
					select.GetSelectList().Add(".");
					select.GetSelectList().Add(column);
					NoteColumn(column.GetName(), column, columns, names);
					separator = ", ";
				}
			}
			else
			{
				// An explicit symbol's columns are written through their own aliases, so the
				// statement is marked flattened. Its lookup is later handed on by AliasOf.
				if (symbol.IsExplicit())
					select.SetFlattened(true);
				if (select.GetAliasLookup() == null)
					select.SetAliasLookup(new Dictionary<string, AliasSymbol>());
				// A scalar or untyped extent gives one column named X, matching the X name that
				// Visit(DbProjectExpression) gives to non-row projections.
				if (symbol.GetTypeUsage() == null || symbol.GetTypeUsage().EdmType is PrimitiveType)
					AddColumn(select, symbol, columns, names, ref separator, "X");
				else
					foreach (EdmProperty property in GetProperties(symbol.GetTypeUsage()))
						AddColumn(select, symbol, columns, names, ref separator, property.Name);
			}
		}

		private void AddColumn(SelectStatement select, AliasSymbol symbol, List<AliasSymbol> columns, Dictionary<string, AliasSymbol> names, ref string separator, string columnName)
		{
			_allExtentNames[columnName] = 0;
			AliasSymbol column;
			// One alias per column name per symbol, reused on later calls. Every reference to that
			// column therefore shares one AliasSymbol and one rename flag.
			if (!symbol.GetAliasMap().TryGetValue(columnName, out column))
			{
				column = new AliasSymbol(columnName, null);
				symbol.GetAliasMap().Add(columnName, column);
			}
			SqlTextBlock list = select.GetSelectList();
			list.Add(separator);
			list.Add(symbol);
			list.Add(".");
			// Explicit symbols reference the column through its alias symbol; others through the
			// quoted column name. Either way the item has the shape symbol.column AS alias.
			if (symbol.IsExplicit())
			{
				list.Add(column);
				select.GetAliasLookup()[column.GetName()] = column;
			}
			else
				list.Add(QuoteIdentifier(columnName));
			list.Add(" AS ");
			list.Add(column);
			NoteColumn(columnName, column, columns, names);
			separator = ", ";
		}

		/// <summary>
		/// Two output columns with one name both get renamed when they are written.
		/// </summary>
		private static void NoteColumn(string name, AliasSymbol column, List<AliasSymbol> columns, Dictionary<string, AliasSymbol> names)
		{
			AliasSymbol earlier;
			// Both the earlier column and the new one are flagged, not only the later one.
			// Example: Id from Orders is stored first, so Id from Customers hits it and both get
			// renamed. columns still receives every alias in order.
			if (names.TryGetValue(name, out earlier))
			{
				earlier.SetNeedsRename(true);
				column.SetNeedsRename(true);
			}
			else
				names[name] = column;
			columns.Add(column);
		}

		private SelectStatement BeginClause(DbExpression input, string varName, TypeUsage varType, DbExpressionKind kind, out AliasSymbol fromSymbol)
		{
			// Visits the input, then wraps it in a new select when its existing clauses conflict
			// with kind. The statement and a new scope are then pushed and varName is bound, so
			// clause expressions resolve the variable to fromSymbol. The caller must call
			// EndClause afterwards.
			SelectStatement result = VisitAsSqlSelectExpression(input, varName, varType, out fromSymbol);
			if (!IsCompatible(result, kind))
				result = CreateNewSelectExpression(result, varName, varType, out fromSymbol);
			_selectStatements.Push(result);
			_aliasScope.PushScope();
			DefineOutputColumn(result, varName, fromSymbol, true);
			return result;
		}

		private void EndClause()
		{
			// Pops in the reverse order of BeginClause's pushes.
			_aliasScope.PopScope();
			_selectStatements.Pop();
		}

		/// <summary>
		/// Adds ORDER BY keys over the input's alias and marks the statement ordered.
		/// </summary>
		internal void AddSortKeys(SelectStatement select, string varName, AliasSymbol fromSymbol, IList<DbSortClause> sortOrder)
		{
			// Does its own push instead of calling BeginClause, because Visit(DbSortExpression)
			// has already chosen or wrapped the statement.
			_selectStatements.Push(select);
			_aliasScope.PushScope();
			DefineOutputColumn(select, varName, fromSymbol, true);
			string separator = "";
			foreach (DbSortClause key in sortOrder)
			{
				select.GetOrderBy().Add(separator);
				select.GetOrderBy().Add(key.Expression.Accept(this));
				select.GetOrderBy().Add(key.Ascending ? " ASC" : " DESC");
				separator = ", ";
			}
			select.SetOrdered(true);
			EndClause();
		}

		#endregion

		#region Relational expressions

		public override ISqlFragment Visit(DbScanExpression expression)
		{
			EntitySetBase target = expression.Target;
			SqlTextBlock sql = new SqlTextBlock();
			// A set with a defining query is emitted as that SQL in parentheses, with no table
			// name. Since its kind is still Scan, WrapFrom adds no further parentheses.
			if (!string.IsNullOrEmpty(target.DefiningQuery))
			{
				sql.Add("(" + target.DefiningQuery + ")");
				return sql;
			}
			// The table is schema-qualified only when a schema is set, and the table name falls
			// back to the set's Name.
			if (!string.IsNullOrEmpty(target.Schema))
				sql.Add(QuoteIdentifier(target.Schema) + ".");
			sql.Add(QuoteIdentifier(string.IsNullOrEmpty(target.Table) ? target.Name : target.Table));
			return sql;
		}

		public override ISqlFragment Visit(DbFilterExpression expression)
		{
			return VisitFilter(expression.Input, expression.Predicate, false);
		}

		private SelectStatement VisitFilter(DbExpressionBinding input, DbExpression predicate, bool negate)
		{
			AliasSymbol fromSymbol;
			SelectStatement result = BeginClause(input.Expression, input.VariableName, input.VariableType, DbExpressionKind.Filter, out fromSymbol);
			// negate serves ALL: "NOT (p)" keeps the rows that fail the predicate.
			result.GetWhere().Add(negate ? "NOT (" : "(");
			result.GetWhere().Add(predicate.Accept(this));
			result.GetWhere().Add(")");
			EndClause();
			return result;
		}

		public override ISqlFragment Visit(DbProjectExpression expression)
		{
			AliasSymbol fromSymbol;
			SelectStatement result = BeginClause(expression.Input.Expression, expression.Input.VariableName, expression.Input.VariableType, DbExpressionKind.Project, out fromSymbol);
			// Visited while the statement and scope are pushed, so variable references resolve to
			// the input's alias.
			result.GetSelectList().Add(expression.Projection.Accept(this));
			// A row constructor names each of its columns itself; any other projection is a single
			// value and is named X.
			if (!(expression.Projection is DbNewInstanceExpression))
				result.GetSelectList().Add(" AS " + QuoteIdentifier("X"));
			EndClause();
			return result;
		}

		public override ISqlFragment Visit(DbNewInstanceExpression expression)
		{
			RowType row = expression.ResultType.EdmType as RowType;
			SqlTextBlock sql = new SqlTextBlock();
			// Not a row, so this is a collection constructor. Example: three scalars give SELECT a
			// AS X UNION ALL SELECT b AS X UNION ALL SELECT c AS X.
			if (row == null)
			{
				// A collection constructor: one single-row select for each element.
				for (int i = 0; i < expression.Arguments.Count; i++)
					sql.Add(Text(i == 0 ? "SELECT " : " UNION ALL SELECT ", expression.Arguments[i].Accept(this), expression.Arguments[i] is DbNewInstanceExpression ? "" : " AS " + QuoteIdentifier("X")));
				return sql;
			}
			// Argument i is paired with row.Properties[i], so arguments and properties must line
			// up by position.
			for (int i = 0; i < expression.Arguments.Count; i++)
			{
				sql.Add(i == 0 ? "" : ", ");
				sql.AddNewLine();
				sql.Add(expression.Arguments[i].Accept(this));
				sql.Add(" AS " + QuoteIdentifier(row.Properties[i].Name));
			}
			return sql;
		}

		public override ISqlFragment Visit(DbSortExpression expression)
		{
			AliasSymbol fromSymbol;
			// Nothing is pushed here; AddSortKeys pushes only after the compatibility check.
			SelectStatement result = VisitAsSqlSelectExpression(expression.Input.Expression, expression.Input.VariableName, expression.Input.VariableType, out fromSymbol);
			if (!IsCompatible(result, DbExpressionKind.Sort))
				result = CreateNewSelectExpression(result, expression.Input.VariableName, expression.Input.VariableType, out fromSymbol);
			AddSortKeys(result, expression.Input.VariableName, fromSymbol, expression.SortOrder);
			return result;
		}

		public override ISqlFragment Visit(DbDistinctExpression expression)
		{
			// Default columns are added first, so DISTINCT applies to an explicit column list.
			SelectStatement result = VisitAsSqlSelectExpression(expression.Argument, true);
			if (!IsCompatible(result, DbExpressionKind.Distinct))
			{
				AliasSymbol fromSymbol;
				// The wrapper binds the name "distinct" without adding it to scope, since no
				// expression below refers to it.
				result = CreateNewSelectExpression(result, "distinct", DbTypeMapper.GetEdmValueTypeUsage(expression.Argument.ResultType), out fromSymbol);
				DefineOutputColumn(result, "distinct", fromSymbol, false);
			}
			result.SetDistinct(true);
			return result;
		}

		public override ISqlFragment Visit(DbGroupByExpression expression)
		{
			AliasSymbol fromSymbol;
			SelectStatement result = BeginClause(expression.Input.Expression, expression.Input.VariableName, expression.Input.VariableType, DbExpressionKind.GroupBy, out fromSymbol);
			// The group variable resolves to the same alias as the input variable, so aggregate
			// arguments refer to input columns.
			_aliasScope.SetAlias(expression.Input.GroupVariableName, fromSymbol);
			// Output names come from the result row's properties, keys first and then aggregates,
			// matched by the running index i. Example: one key and two aggregates need three
			// properties.
			IList<EdmProperty> columns = GetProperties(DbTypeMapper.GetEdmValueTypeUsage(expression.ResultType)).ToList();
			string separator = "";
			int i = 0;
			foreach (DbExpression key in expression.Keys)
			{
				// Each key is visited once, and the same fragment goes into both GROUP BY and the
				// select list.
				ISqlFragment keySql = key.Accept(this);
				result.GetGroupBy().Add(separator);
				result.GetGroupBy().Add(keySql);
				result.GetSelectList().Add(separator);
				result.GetSelectList().AddNewLine();
				result.GetSelectList().Add(keySql);
				result.GetSelectList().Add(" AS " + QuoteIdentifier(columns[i++].Name));
				separator = ", ";
			}
			foreach (DbAggregate aggregate in expression.Aggregates)
			{
				DbFunctionAggregate function = aggregate as DbFunctionAggregate;
				if (function == null)
					throw new NotSupportedException();
				result.GetSelectList().Add(separator);
				result.GetSelectList().AddNewLine();
				// BigCount is written as count. Any other aggregate keeps its name as it stands,
				// and only its first argument is used.
				result.GetSelectList().Add(function.Function.Name == "BigCount" ? "count" : function.Function.Name);
				result.GetSelectList().Add(function.Distinct ? "(DISTINCT " : "(");
				result.GetSelectList().Add(function.Arguments[0].Accept(this));
				result.GetSelectList().Add(") AS " + QuoteIdentifier(columns[i++].Name));
				separator = ", ";
			}
			EndClause();
			return result;
		}

		public override ISqlFragment Visit(DbJoinExpression expression)
		{
			// Any join kind other than inner or left outer is written as FULL OUTER JOIN.
			string join = expression.ExpressionKind == DbExpressionKind.InnerJoin ? "INNER JOIN" : expression.ExpressionKind == DbExpressionKind.LeftOuterJoin ? "LEFT OUTER JOIN" : "FULL OUTER JOIN";
			return VisitJoin(new[] { expression.Left, expression.Right }, expression.ExpressionKind, join, expression.JoinCondition);
		}

		public override ISqlFragment Visit(DbCrossJoinExpression expression)
		{
			return VisitJoin(expression.Inputs, expression.ExpressionKind, "CROSS JOIN", null);
		}

		public override ISqlFragment Visit(DbApplyExpression expression)
		{
			// Both apply kinds become LATERAL joins. OuterApply's LEFT JOIN needs an ON clause,
			// which VisitJoin supplies as ON TRUE.
			string join = expression.ExpressionKind == DbExpressionKind.CrossApply ? "CROSS JOIN LATERAL" : "LEFT OUTER JOIN LATERAL";
			return VisitJoin(new[] { expression.Input, expression.Apply }, expression.ExpressionKind, join, null);
		}

		private ISqlFragment VisitJoin(IList<DbExpressionBinding> inputs, DbExpressionKind kind, string joinText, DbExpression condition)
		{
			SelectStatement result;
			// When the parent join allowed it, this join's inputs are written into the parent's
			// statement, flattening nested joins into one FROM list.
			bool nested = IsParentAJoin();
			if (nested)
				result = CurrentStatement();
			else
			{
				result = CreateStatement();
				// Only a statement created here, not one borrowed from a parent join, gets a new
				// selected-columns list.
				result.SetSelectedColumns(new List<AliasSymbol>());
				_selectStatements.Push(result);
			}
			_aliasScope.PushScope();
			for (int i = 0; i < inputs.Count; i++)
			{
				DbExpressionBinding input = inputs[i];
				if (i > 0)
				{
					result.GetFromClause().AddNewLine();
					result.GetFromClause().Add(joinText + " ");
				}
				DbExpressionKind inputKind = input.Expression.ExpressionKind;
				// An input may reuse this statement when it is a scan, or when it is the leftmost
				// input and itself a join. A join in any other position builds its own statement
				// and is parenthesized.
				_isParentAJoin.Push(inputKind == DbExpressionKind.Scan || (i == 0 && IsJoin(inputKind)));
				// Marks where this input's extents begin, so AddJoinInput can group them
				// afterwards.
				int fromStart = result.GetDefaultColumns().Count;
				ISqlFragment fragment = input.Expression.Accept(this);
				_isParentAJoin.Pop();
				AddJoinInput(fragment, result, input, fromStart);
			}
			if (condition != null || kind == DbExpressionKind.OuterApply)
			{
				result.GetFromClause().Add(" ON ");
				// false is pushed so that any subquery in the condition builds its own statement.
				// A null condition (OuterApply) is written as TRUE.
				_isParentAJoin.Push(false);
				result.GetFromClause().Add(condition == null ? (ISqlFragment)Text("TRUE") : condition.Accept(this));
				_isParentAJoin.Pop();
			}
			_aliasScope.PopScope();
			if (!nested)
				_selectStatements.Pop();
			return result;
		}

		private static bool IsJoin(DbExpressionKind kind)
		{
			return kind == DbExpressionKind.CrossJoin || kind == DbExpressionKind.InnerJoin || kind == DbExpressionKind.LeftOuterJoin
				|| kind == DbExpressionKind.FullOuterJoin || kind == DbExpressionKind.CrossApply || kind == DbExpressionKind.OuterApply;
		}

		private void AddJoinInput(ISqlFragment fragment, SelectStatement result, DbExpressionBinding input, int fromStart)
		{
			List<AliasSymbol> extents = result.GetDefaultColumns();
			// The fragment is the result itself when a nested join wrote into this statement. Its
			// extents added since fromStart are replaced by one composite named for the binding.
			// Example: for (a JOIN b) bound as j, extents [a, b] become [j(a, b)].
			if (fragment == result)
			{
				List<AliasSymbol> joined = extents.GetRange(fromStart, extents.Count - fromStart);
				extents.RemoveRange(fromStart, extents.Count - fromStart);
				CompositeAlias join = new CompositeAlias(input.VariableName, input.VariableType, joined);
				extents.Add(join);
				_aliasScope.SetAlias(input.VariableName, join);
				return;
			}
			AliasSymbol fromSymbol;
			SelectStatement select = fragment as SelectStatement;
			if (select != null)
			{
				// A select input becomes a parenthesized derived table whose alias comes from
				// AliasOf.
				fromSymbol = AliasOf(select, input.VariableName, input.VariableType, IsJoin(input.Expression.ExpressionKind));
				result.GetFromClause().Add(" (");
				result.GetFromClause().Add(select);
				result.GetFromClause().Add(" )");
			}
			else
			{
				WrapFrom(result, fragment, input.Expression);
				fromSymbol = new AliasSymbol(input.VariableName, input.VariableType);
			}
			DefineOutputColumn(result, input.VariableName, fromSymbol, true);
			// Each input's alias is recorded. VisitAsSqlSelectExpression later passes this list to
			// a composite as its extra aliases.
			result.GetSelectedColumns().Add(fromSymbol);
		}

		private ISqlFragment VisitSetOperation(DbBinaryExpression expression, string operation)
		{
			SqlTextBlock sql = new SqlTextBlock();
			sql.Add("(");
			// Both sides get default columns so each has an explicit select list. The result is
			// text, so WrapFrom parenthesizes it again when it is used as an input.
			sql.Add(VisitAsSqlSelectExpression(expression.Left, true));
			sql.Add(")");
			sql.AddNewLine();
			sql.Add(operation);
			sql.AddNewLine();
			sql.Add("(");
			sql.Add(VisitAsSqlSelectExpression(expression.Right, true));
			sql.Add(")");
			return sql;
		}

		public override ISqlFragment Visit(DbUnionAllExpression expression)
		{
			return VisitSetOperation(expression, "UNION ALL");
		}

		public override ISqlFragment Visit(DbExceptExpression expression)
		{
			return VisitSetOperation(expression, "EXCEPT");
		}

		public override ISqlFragment Visit(DbIntersectExpression expression)
		{
			return VisitSetOperation(expression, "INTERSECT");
		}

		public override ISqlFragment Visit(DbElementExpression expression)
		{
			// The element becomes a scalar subquery in parentheses.
			return Text("(", VisitAsSqlSelectExpression(expression.Argument, true), ")");
		}

		public override ISqlFragment Visit(DbIsEmptyExpression expression)
		{
			return Text("NOT EXISTS (", VisitAsSqlSelectExpression(expression.Argument, true), ")");
		}

		public override ISqlFragment Visit(DbQuantifierExpression expression)
		{
			bool all = expression.ExpressionKind == DbExpressionKind.All;
			// All(x, p) becomes NOT EXISTS over the rows where NOT p, and Any(x, p) becomes EXISTS
			// over the rows where p.
			SelectStatement filter = VisitFilter(expression.Input, expression.Predicate, all);
			// VisitFilter adds no columns, so they are added here to keep the subquery's SELECT
			// from being empty.
			if (filter.GetSelectList().IsEmpty())
				AddDefaultColumns(filter);
			return Text(all ? "NOT EXISTS (" : "EXISTS (", filter, ")");
		}

		/// <summary>
		/// A LIMIT or OFFSET count: a constant or a parameter.
		/// </summary>
		internal ISqlFragment GetSimpleValue(DbExpression expression)
		{
			// Simply visits the expression, so a constant renders as a literal and a parameter as
			// :name.
			return expression.Accept(this);
		}

		#endregion

		#region Scalar expressions

		private static SqlTextBlock Text(params object[] parts)
		{
			SqlTextBlock sql = new SqlTextBlock();
			foreach (object part in parts)
				sql.Add(part);
			return sql;
		}

		private SqlTextBlock Binary(DbExpression left, string operation, DbExpression right)
		{
			// Always parenthesized, so nested operators keep the tree's grouping: a - (b - c)
			// stays "(a - (b - c))".
			return Text("(", left.Accept(this), operation, right.Accept(this), ")");
		}

		public override ISqlFragment Visit(DbVariableReferenceExpression expression)
		{
			AliasSymbol symbol = _aliasScope.FindAlias(expression.VariableName);
			// A symbol that is not one of the current statement's own extents belongs to an outer
			// statement, and it is flagged in the current statement's alias flags.
			if (!CurrentStatement().GetDefaultColumns().Contains(symbol))
				CurrentStatement().GetAliasFlags()[symbol] = true;
			return symbol;
		}

		public override ISqlFragment Visit(DbPropertyExpression expression)
		{
			ISqlFragment instance = expression.Instance.Accept(this);
			string name = expression.Property.Name;
			CompositeAlias join = instance as CompositeAlias;
			if (join != null)
			{
				// On an incomplete join, the property selects a child extent. On a complete join
				// it is paired with the join alias, so the column is reached through that alias.
				AliasSymbol extent = join.GetAliasByName()[name];
				return join.IsComplete() ? new AliasPair(join, extent) : (ISqlFragment)extent;
			}
			AliasPair pair = instance as AliasPair;
			if (pair != null)
			{
				// When the pair's right side is itself a composite, the pair steps into the named
				// child and is changed in place.
				CompositeAlias columnJoin = pair.right as CompositeAlias;
				if (columnJoin != null)
				{
					pair.right = columnJoin.GetAliasByName()[name];
					return pair;
				}
				// A known column is written as outer alias, a dot, then the column's alias symbol.
				if (pair.right.GetAliasMap().ContainsKey(name))
					return Text(pair.left, ".", pair.right.GetAliasMap()[name]);
			}
			AliasSymbol symbol = instance as AliasSymbol;
			// An explicit symbol with a mapped column uses that column's alias; any other case
			// falls back to alias."Name".
			if (symbol != null && symbol.IsExplicit() && symbol.GetAliasMap().ContainsKey(name))
				return Text(instance, ".", symbol.GetAliasMap()[name]);
			return Text(instance, ".", QuoteIdentifier(name));
		}

		public override ISqlFragment Visit(DbParameterReferenceExpression expression)
		{
			// Example: the parameter p0 is written as :p0.
			return Text(":" + expression.ParameterName);
		}

		/// <summary>
		/// Text in single quotes, numbers in invariant form, other kinds as typed literals.
		/// </summary>
		public override ISqlFragment Visit(DbConstantExpression expression)
		{
			object value = expression.Value;
			PrimitiveTypeKind kind;
			DbTypeMapper.TryGetPrimitiveTypeKind(expression.ResultType, out kind);
			string text;
			switch (kind)
			{
				case PrimitiveTypeKind.String:
					text = EscapeSingleQuote((string)value);
					break;
				case PrimitiveTypeKind.Guid:
					text = EscapeSingleQuote(value.ToString()) + "::uuid";
					break;
				case PrimitiveTypeKind.Binary:
					// BitConverter gives "01-AB"; with the dashes removed, the bytes {0x01, 0xAB}
					// become '\x01AB'::bytea.
					text = "'\\x" + BitConverter.ToString((byte[])value).Replace("-", "") + "'::bytea";
					break;
				case PrimitiveTypeKind.DateTimeOffset:
					// Written with seven fraction digits and the offset, in invariant form, then
					// cast to timestamptz.
					text = EscapeSingleQuote(((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture)) + "::timestamptz";
					break;
				case PrimitiveTypeKind.Double:
				case PrimitiveTypeKind.Single:
					// The "R" format round-trips, so the literal parses back to the same
					// floating-point value.
					text = ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
					break;
				default:
					// Invariant formatting keeps '.' as the decimal point, so decimal 1.5 is
					// written as 1.5 whatever the current culture.
					text = Convert.ToString(value, CultureInfo.InvariantCulture);
					break;
			}
			// A negative literal is parenthesized, e.g. -5 becomes (-5), so it stays one operand
			// wherever it is placed.
			return Text(text.StartsWith("-") ? "(" + text + ")" : text);
		}

		public override ISqlFragment Visit(DbNullExpression expression)
		{
			return Text("NULL");
		}

		public override ISqlFragment Visit(DbCastExpression expression)
		{
			SqlTextBlock sql = new SqlTextBlock();
			// The argument is parenthesized before the subclass writes the cast around it.
			AppendCastExpression(sql, Text("(", expression.Argument.Accept(this), ")"), expression.ResultType);
			return sql;
		}

		public override ISqlFragment Visit(DbComparisonExpression expression)
		{
			switch (expression.ExpressionKind)
			{
				case DbExpressionKind.Equals: return Binary(expression.Left, " = ", expression.Right);
				case DbExpressionKind.NotEquals: return Binary(expression.Left, " <> ", expression.Right);
				case DbExpressionKind.LessThan: return Binary(expression.Left, " < ", expression.Right);
				case DbExpressionKind.LessThanOrEquals: return Binary(expression.Left, " <= ", expression.Right);
				case DbExpressionKind.GreaterThan: return Binary(expression.Left, " > ", expression.Right);
				// Any comparison kind not matched above is written as >=.
				default: return Binary(expression.Left, " >= ", expression.Right);
			}
		}

		public override ISqlFragment Visit(DbAndExpression expression)
		{
			return Binary(expression.Left, " AND ", expression.Right);
		}

		public override ISqlFragment Visit(DbOrExpression expression)
		{
			return Binary(expression.Left, " OR ", expression.Right);
		}

		public override ISqlFragment Visit(DbNotExpression expression)
		{
			// NOT over IsEmpty and NOT over IsNull are folded into EXISTS and IS NOT NULL instead
			// of wrapping them in NOT (...).
			DbIsEmptyExpression isEmpty = expression.Argument as DbIsEmptyExpression;
			if (isEmpty != null)
				return Text("EXISTS (", VisitAsSqlSelectExpression(isEmpty.Argument, true), ")");
			DbIsNullExpression isNull = expression.Argument as DbIsNullExpression;
			if (isNull != null)
				return Text("(", isNull.Argument.Accept(this), " IS NOT NULL)");
			return Text("NOT (", expression.Argument.Accept(this), ")");
		}

		public override ISqlFragment Visit(DbIsNullExpression expression)
		{
			return Text("(", expression.Argument.Accept(this), " IS NULL)");
		}

		public override ISqlFragment Visit(DbArithmeticExpression expression)
		{
			IList<DbExpression> arguments = expression.Arguments;
			switch (expression.ExpressionKind)
			{
				case DbExpressionKind.Plus: return Binary(arguments[0], " + ", arguments[1]);
				case DbExpressionKind.Minus: return Binary(arguments[0], " - ", arguments[1]);
				case DbExpressionKind.Multiply: return Binary(arguments[0], " * ", arguments[1]);
				case DbExpressionKind.Divide: return Binary(arguments[0], " / ", arguments[1]);
				case DbExpressionKind.Modulo: return Binary(arguments[0], " % ", arguments[1]);
				// The remaining kind is unary minus, written as (-(x)).
				default: return Text("(-(", arguments[0].Accept(this), "))");
			}
		}

		public override ISqlFragment Visit(DbLikeExpression expression)
		{
			SqlTextBlock sql = Text("(", expression.Argument.Accept(this), " LIKE ", expression.Pattern.Accept(this));
			// An escape expression of kind Null leaves out the ESCAPE clause.
			if (expression.Escape.ExpressionKind != DbExpressionKind.Null)
				sql.Add(Text(" ESCAPE ", expression.Escape.Accept(this)));
			sql.Add(")");
			return sql;
		}

		public override ISqlFragment Visit(DbCaseExpression expression)
		{
			SqlTextBlock sql = Text("CASE");
			// When[i] is paired with Then[i], and an ELSE is always written.
			for (int i = 0; i < expression.When.Count; i++)
				sql.Add(Text(" WHEN ", expression.When[i].Accept(this), " THEN ", expression.Then[i].Accept(this)));
			sql.Add(Text(" ELSE ", expression.Else.Accept(this), " END"));
			return sql;
		}

		/// <summary>
		/// A canonical function goes through the handler map, then the rename map, else keeps its name.
		/// </summary>
		public override ISqlFragment Visit(DbFunctionExpression expression)
		{
			string name = expression.Function.Name;
			// Only functions in the Edm namespace are looked up in the maps; any other function
			// keeps its name.
			if (expression.Function.NamespaceName == "Edm")
			{
				SqlFunctionHandler handler;
				if (_functionMapping.TryGetValue(name.ToLowerInvariant(), out handler))
					return handler(this, expression);
				string mapped;
				if (_toUpperOrToLowerMethodMapping.TryGetValue(name.ToLowerInvariant(), out mapped))
					name = mapped;
			}
			// Example: a call with two arguments is written as name(a, b).
			SqlTextBlock sql = Text(name, "(");
			for (int i = 0; i < expression.Arguments.Count; i++)
				sql.Add(Text(i == 0 ? "" : ", ", expression.Arguments[i].Accept(this)));
			sql.Add(")");
			return sql;
		}

		#endregion

		#region Kinds that never reach a store tree

		/// <summary>
		/// Catch-all for any kind without its own override. It throws with the kind's name.
		/// </summary>
		public override ISqlFragment Visit(DbExpression expression) { throw new NotSupportedException(expression.ExpressionKind.ToString()); }
		public override ISqlFragment Visit(DbDerefExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbEntityRefExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbRefKeyExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbRelationshipNavigationExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbOfTypeExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbTreatExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbIsOfExpression expression) { throw new NotSupportedException(); }
		public override ISqlFragment Visit(DbRefExpression expression) { throw new NotSupportedException(); }

		#endregion

		#region EntityCommandBase

		/// <summary>
		/// A command over the provider command; readers come from CreateDataReader.
		/// </summary>
		internal abstract class EntityCommandBase : DbCommand
		{
			protected static List<string> tableNames;
			protected DbCommand command;
			protected List<string> typeNames;
			protected List<Type> clrTypes;
			protected List<string> returningParameterNames;
			protected bool fetchCursor;

			/// <summary>
			/// The type names and CLR types are kept so CreateDataReader can pass them to the
			/// reader it builds.
			/// </summary>
			protected EntityCommandBase(DbCommand command, List<string> typeNames, List<Type> clrTypes)
			{
				this.command = command;
				this.typeNames = typeNames;
				this.clrTypes = clrTypes;
			}

			/// <summary>
			/// ExecuteDbDataReader delegates here, so the subclass decides which reader wraps the
			/// provider's reader.
			/// </summary>
			protected abstract EntityDataReader CreateDataReader(CommandBehavior behavior);

			public abstract object Clone();

			/// <summary>
			/// Replaces oldText with newText in the command's text; a text without oldText stays.
			/// </summary>
			protected void ReplaceCommandText(string oldText, string newText, string failureMessage)
			{
				// string.Replace replaces every occurrence of oldText, not only the first.
				command.CommandText = command.CommandText.Replace(oldText, newText);
			}

			/// <summary>
			/// Every property from here on forwards to the inner provider command.
			/// </summary>
			public override string CommandText { get { return command.CommandText; } set { command.CommandText = value; } }
			public override int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }
			public override CommandType CommandType { get { return command.CommandType; } set { command.CommandType = value; } }
			public override bool DesignTimeVisible { get { return command.DesignTimeVisible; } set { command.DesignTimeVisible = value; } }
			public override UpdateRowSource UpdatedRowSource { get { return command.UpdatedRowSource; } set { command.UpdatedRowSource = value; } }
			protected override DbConnection DbConnection { get { return command.Connection; } set { command.Connection = value; } }
			protected override DbTransaction DbTransaction { get { return command.Transaction; } set { command.Transaction = value; } }
			/// <summary>
			/// The inner command's own collection is returned, so parameters added through this
			/// command land on the inner one.
			/// </summary>
			protected override DbParameterCollection DbParameterCollection { get { return command.Parameters; } }
			public override void Cancel() { command.Cancel(); }
			public override void Prepare() { command.Prepare(); }
			protected override DbParameter CreateDbParameter() { return command.CreateParameter(); }
			public override int ExecuteNonQuery() { return command.ExecuteNonQuery(); }
			public override object ExecuteScalar() { return command.ExecuteScalar(); }
			protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return CreateDataReader(behavior); }

			/// <summary>
			/// Values go through ReadValue; every other member goes to the provider's reader.
			/// </summary>
			internal class EntityDataReader : DbDataReader
			{
				protected DbDataReader reader;
				protected List<string> typeNames;
				protected List<Type> clrTypes;

				public EntityDataReader(DbDataReader reader, List<string> typeNames, List<Type> clrTypes)
				{
					this.reader = reader;
					this.typeNames = typeNames;
					this.clrTypes = clrTypes;
				}

				/// <summary>
				/// The default returns the provider's value unchanged; it is the hook a subclass
				/// overrides.
				/// </summary>
				protected virtual object ReadValue(int ordinal) { return reader.GetValue(ordinal); }

				public override object GetValue(int ordinal) { return ReadValue(ordinal); }

				public override int GetValues(object[] values)
				{
					// Copies at most min(values.Length, FieldCount) values: an array of 3 over 5
					// fields fills 3 and returns 3.
					int count = Math.Min(values.Length, FieldCount);
					for (int i = 0; i < count; i++)
						values[i] = ReadValue(i);
					return count;
				}

				public override object this[int ordinal] { get { return reader[ordinal]; } }
				public override object this[string name] { get { return reader[name]; } }
				public override int Depth { get { return reader.Depth; } }
				public override int FieldCount { get { return reader.FieldCount; } }
				public override bool HasRows { get { return reader.HasRows; } }
				public override bool IsClosed { get { return reader.IsClosed; } }
				public override int RecordsAffected { get { return reader.RecordsAffected; } }
				public override void Close() { reader.Close(); }
				public override DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
				public override bool GetBoolean(int ordinal) { return reader.GetBoolean(ordinal); }
				public override byte GetByte(int ordinal) { return reader.GetByte(ordinal); }
				public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
				public override char GetChar(int ordinal) { return reader.GetChar(ordinal); }
				public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
				public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
				public override DateTime GetDateTime(int ordinal) { return reader.GetDateTime(ordinal); }
				public override decimal GetDecimal(int ordinal) { return reader.GetDecimal(ordinal); }
				public override double GetDouble(int ordinal) { return reader.GetDouble(ordinal); }
				public override System.Collections.IEnumerator GetEnumerator() { return reader.GetEnumerator(); }
				public override Type GetFieldType(int ordinal) { return reader.GetFieldType(ordinal); }
				public override float GetFloat(int ordinal) { return reader.GetFloat(ordinal); }
				public override Guid GetGuid(int ordinal) { return reader.GetGuid(ordinal); }
				public override short GetInt16(int ordinal) { return reader.GetInt16(ordinal); }
				public override int GetInt32(int ordinal) { return reader.GetInt32(ordinal); }
				public override long GetInt64(int ordinal) { return reader.GetInt64(ordinal); }
				public override string GetName(int ordinal) { return reader.GetName(ordinal); }
				public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
				public override string GetString(int ordinal) { return reader.GetString(ordinal); }
				public override bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }
				public override bool NextResult() { return reader.NextResult(); }
				public override bool Read() { return reader.Read(); }
			}
		}

		#endregion
	}

	#endregion
}
