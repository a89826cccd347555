/*
 * Turns Entity Framework modification and function command trees into command text and parameters
 * on a DbCommand. Each Generate method creates a provider writer over one StringBuilder, appends
 * keywords itself and lets the tree's expressions visit the writer. The writer appends SQL and
 * adds a parameter for each constant; the parameters are copied to the command only after the text
 * is complete. Subclasses supply quoting, parameter and writer creation, and may override the
 * returning clause, empty-update handling and function parameters and names. Function commands use
 * no writer text: they become either raw command text or a stored procedure call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data;
using JallaRel.Common;

namespace JallaRel.Common.Entity
{
	#region DmlCommandBuilder

	// Builds the text and the parameters of insert, update, delete and function commands
	internal abstract class DmlCommandBuilder
	{
		private static readonly int InitialCapacity = 256;

		protected DmlCommandBuilder()
		{
		}

		internal abstract string QuoteName(string name);

		internal abstract DbParameterBase CreateParameter();

		protected abstract ExpressionSqlWriter CreateWriter(StringBuilder commandText, DbModificationCommandTree tree, bool isUsedForReturning);

		protected abstract ExpressionSqlWriter GetSharedWriter();

		internal void GenerateDelete(DbDeleteCommandTree tree, DbCommand command, DbProviderManifest providerManifest)
		{
			StringBuilder commandText = new StringBuilder(InitialCapacity);
			// The writer appends straight into commandText, so keyword appends and expression
			// visits interleave in the order written here. Delete never asks for key parameter
			// tracking.
			ExpressionSqlWriter writer = CreateWriter(commandText, tree, false);
			commandText.Append("delete from ");
			tree.Target.Expression.Accept(writer);
			commandText.AppendLine();
			commandText.Append("where ");
			tree.Predicate.Accept(writer);
			foreach (DbParameter parameter in writer.GetParameters())
			{
				command.Parameters.Add(parameter);
			}
			command.CommandText = commandText.ToString();
		}

		internal void GenerateInsert(DbInsertCommandTree tree, DbCommand command, DbProviderManifest providerManifest)
		{
			StringBuilder commandText = new StringBuilder(InitialCapacity);
			ExpressionSqlWriter writer = CreateWriter(commandText, tree, tree.Returning != null);
			commandText.Append("insert into ");
			tree.Target.Expression.Accept(writer);
			commandText.Append("(");
			bool first = true;
			// Both loops walk SetClauses in the same order, so the n-th column lines up with the
			// n-th value. Example with two clauses: the columns (a, b) are followed by values
			// (:p0, :p1).
			foreach (DbSetClause setClause in tree.SetClauses)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					commandText.Append(", ");
				}
				setClause.Property.Accept(writer);
			}
			commandText.AppendLine(")");
			commandText.Append("values (");
			first = true;
			foreach (DbSetClause setClause in tree.SetClauses)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					commandText.Append(", ");
				}
				setClause.Value.Accept(writer);
				// Maps the column to the parameter just added for its value. Null values add no
				// parameter and are skipped inside RecordKeyParameter, and nothing is recorded
				// unless the writer tracks key parameters.
				writer.RecordKeyParameter(setClause.Property, setClause.Value);
			}
			commandText.AppendLine(")");
			AppendReturning(commandText, tree, writer, tree.Returning, providerManifest);
			foreach (DbParameter parameter in writer.GetParameters())
			{
				command.Parameters.Add(parameter);
			}
			command.CommandText = commandText.ToString();
		}

		protected virtual void AppendReturning(StringBuilder commandText, DbModificationCommandTree tree, ExpressionSqlWriter writer, DbExpression returning, DbProviderManifest providerManifest)
		{
			// The base version rejects any returning expression; only an override can emit one.
			if (returning != null)
			{
				throw new NotImplementedException("ReturningSql is not supported");
			}
		}

		protected virtual void HandleEmptyUpdate(DbUpdateCommandTree tree, DbCommand command, ExpressionSqlWriter writer)
		{
			throw new NotSupportedException("Empty updates is not supported");
		}

		internal void GenerateUpdate(DbUpdateCommandTree tree, DbCommand command, DbProviderManifest providerManifest)
		{
			StringBuilder commandText = new StringBuilder(InitialCapacity);
			ExpressionSqlWriter writer = CreateWriter(commandText, tree, tree.Returning != null);
			// With no set clauses the method returns before any text is written or parameters
			// copied, so the override alone decides what the command holds; the base version
			// throws.
			if (tree.SetClauses.Count == 0)
			{
				HandleEmptyUpdate(tree, command, writer);
				return;
			}
			commandText.Append("update ");
			tree.Target.Expression.Accept(writer);
			commandText.AppendLine();
			commandText.Append("set ");
			bool first = true;
			foreach (DbSetClause setClause in tree.SetClauses)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					commandText.Append(", ");
				}
				// Each clause renders as column = value, for example "a = :p0, b = :p1".
				setClause.Property.Accept(writer);
				commandText.Append(" = ");
				setClause.Value.Accept(writer);
			}
			if (first)
			{
				throw new InvalidOperationException();
			}
			commandText.AppendLine();
			commandText.Append("where ");
			// Comparisons in the predicate also record key parameters through the writer's Visit
			// override when tracking is on.
			tree.Predicate.Accept(writer);
			commandText.AppendLine();
			AppendReturning(commandText, tree, writer, tree.Returning, providerManifest);
			foreach (DbParameter parameter in writer.GetParameters())
			{
				command.Parameters.Add(parameter);
			}
			command.CommandText = commandText.ToString();
		}

		protected virtual void AddFunctionParameters(EdmFunction function, DbCommand command)
		{
			DbParameterBase param;
			// Each function parameter gets its name and a type from DbTypeMapper, then passes
			// through the shared writer's BindParameter, which sets its DbType again.
			foreach (FunctionParameter parameter in function.Parameters)
			{
				param = this.CreateParameter();
				param.ParameterName = parameter.Name;
				DbTypeMapper.ConfigureParameter(param, parameter.TypeUsage);
				GetSharedWriter().BindParameter(param, parameter.TypeUsage);
				command.Parameters.Add(param);
			}
		}

		protected virtual string ResolveFunctionName(string name)
		{
			return QuoteName(name);
		}

		internal void GenerateFunctionCommand(DbFunctionCommandTree tree, DbCommand command, DbProviderManifest providerManifest)
		{
			EdmFunction function = tree.EdmFunction;
			// Metadata values that are absent or empty are treated alike by the IsNullOrEmpty
			// checks below.
			string commandText = DbTypeMapper.GetMetadataProperty<string>(function, "CommandTextAttribute");
			string schema = DbTypeMapper.GetMetadataProperty<string>(function, "Schema");
			string storeFunctionName = DbTypeMapper.GetMetadataProperty<string>(function, "StoreFunctionNameAttribute");
			// Parameters are added before the branch, so stored procedure and text commands both
			// get them.
			AddFunctionParameters(function, command);
			// Example: with no command text, store name "f" and schema "s", the text becomes
			// QuoteName("s") + "." + ResolveFunctionName("f"). Without a schema it is just the
			// resolved name.
			if (string.IsNullOrEmpty(commandText))
			{
				command.CommandType = CommandType.StoredProcedure;
				string functionName = string.IsNullOrEmpty(storeFunctionName) ? function.Name : storeFunctionName;
				string quotedName = ResolveFunctionName(functionName);
				if (!string.IsNullOrEmpty(schema))
				{
					string quotedSchema = QuoteName(schema);
					command.CommandText = quotedSchema + "." + quotedName;
					return;
				}
				command.CommandText = quotedName;
				return;
			}
			command.CommandType = CommandType.Text;
			command.CommandText = commandText;
		}

		#region ExpressionSqlWriter

		// Writes the expressions of a modification command tree as SQL text and collects its parameters
		internal abstract class ExpressionSqlWriter : ExpressionVisitorBase
		{
			protected readonly StringBuilder sql;
			private readonly DbModificationCommandTree commandTree;
			private readonly Dictionary<EdmMember, DbParameter> keyParameters;
			protected readonly List<DbParameter> parameters;
			/// <summary>
			/// Shared by all writers: names p0 to p999 are built once and then reused, and higher
			/// indexes are formatted on every call.
			/// </summary>
			private static readonly string[] parameterNameCache = new string[1000];

			protected abstract DbParameterBase CreateNamedParameter(string name, object value);

			protected ExpressionSqlWriter(StringBuilder commandText, DbModificationCommandTree tree, bool isUsedForReturning)
			{
				sql = commandText;
				commandTree = tree;
				parameters = new List<DbParameter>();
				// Key parameters are tracked only for commands with a returning clause; otherwise
				// the map stays null and RecordKeyParameter does nothing.
				keyParameters = isUsedForReturning ? new Dictionary<EdmMember, DbParameter>() : null;
			}

			/// <summary>
			/// Leaves the buffer, tree and lists null; in this code such a writer only serves
			/// BindParameter calls through the shared instance.
			/// </summary>
			protected ExpressionSqlWriter()
			{
			}

			internal virtual void BindParameter(DbParameterBase parameter, TypeUsage type)
			{
				ApplyValue(parameter, parameter.Value, parameter.DbType, type);
			}

			internal virtual void ApplyValue(DbParameterBase parameter, object value, DbType dbType, TypeUsage type)
			{
				// A Guid value typed as Guid is sent as its string form with DbType.AnsiString.
				// Any other value keeps what it already holds and only gets dbType.
				if (dbType == DbType.Guid && value is Guid)
				{
					parameter.Value = ((Guid)value).ToString();
					parameter.DbType = DbType.AnsiString;
					return;
				}
				parameter.DbType = dbType;
			}

			internal DbParameterBase AddParameter(object value, TypeUsage type)
			{
				// The cast needs a primitive result type; any other EdmType throws
				// InvalidCastException. The name comes from the current count, so constants are
				// named p0, p1 and so on in visit order.
				DbType dbType = DbTypeMapper.GetDbType(((PrimitiveType)type.EdmType).PrimitiveTypeKind);
				DbParameterBase parameter = CreateNamedParameter(GetParameterName(parameters.Count), value);
				parameter.DbType = dbType;
				ApplyValue(parameter, value, dbType, type);
				parameters.Add(parameter);
				return parameter;
			}

			private static string FormatParameterName(int index)
			{
				return "p" + index.ToString(CultureInfo.InvariantCulture);
			}

			protected static string GetParameterName(int index)
			{
				if (index >= parameterNameCache.Length)
				{
					return FormatParameterName(index);
				}
				if (parameterNameCache[index] == null)
				{
					parameterNameCache[index] = FormatParameterName(index);
				}
				return parameterNameCache[index];
			}

			internal void RecordKeyParameter(DbExpression property, DbExpression value)
			{
				if (keyParameters != null)
				{
					EdmMember member = ((DbPropertyExpression)property).Property;
					if (value.ExpressionKind != DbExpressionKind.Null)
					{
						// The last parameter in the list is the one that the value's visit just
						// created.
						keyParameters[member] = parameters[parameters.Count - 1];
					}
				}
			}

			public override void Visit(DbAndExpression expression)
			{
				WriteBinary(expression, " and ");
			}

			public override void Visit(DbComparisonExpression expression)
			{
				// Written with " = " for any comparison that reaches this visitor. When tracking
				// is on, the left side must be a property expression, or the cast in
				// RecordKeyParameter throws.
				WriteBinary(expression, " = ");
				RecordKeyParameter(expression.Left, expression.Right);
			}

			public override void Visit(DbConstantExpression expression)
			{
				DbParameterBase parameter = AddParameter(expression.Value, expression.ResultType);
				// Constants never appear inline; each becomes a ":p0"-style marker bound to a new
				// parameter.
				sql.Append(":" + parameter.ParameterName);
			}

			public override void Visit(DbIsNullExpression expression)
			{
				expression.Argument.Accept(this);
				sql.Append(" is null");
			}

			public override void Visit(DbNewInstanceExpression expression)
			{
				bool first = true;
				foreach (DbExpression argument in expression.Arguments)
				{
					if (first)
					{
						first = false;
					}
					else
					{
						sql.Append(", ");
					}
					argument.Accept(this);
				}
			}

			public override void Visit(DbNotExpression expression)
			{
				sql.Append("not (");
				expression.Argument.Accept(this);
				sql.Append(")");
			}

			public override void Visit(DbNullExpression expression)
			{
				sql.Append("null");
			}

			public override void Visit(DbOrExpression expression)
			{
				WriteBinary(expression, " or ");
			}

			private void WriteBinary(DbBinaryExpression expression, string separator)
			{
				// Parentheses go around every binary node, so an And of two comparisons becomes
				// ((a = :p0) and (b = :p1)).
				sql.Append("(");
				expression.Left.Accept(this);
				sql.Append(separator);
				expression.Right.Accept(this);
				sql.Append(")");
			}

			internal Dictionary<EdmMember, DbParameter> GetKeyParameterMap()
			{
				return keyParameters;
			}

			internal List<DbParameter> GetParameters()
			{
				return parameters;
			}

			public override void Visit(DbScanExpression expression)
			{
				base.Visit(expression);
			}
		}

		#endregion
	}

	#endregion
}
