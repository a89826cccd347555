/*
 * Translates Entity Framework command trees into PostgreSQL commands. CreateCommand is the entry
 * point: a query tree becomes SELECT text through GenerateSql on a new translator, while insert,
 * update, delete and function trees go to PgSqlCommandBuilder, and both paths return a
 * PgSqlCommandResult. While the base CommandTreeTranslator walks a tree, it calls the overrides
 * here. The function maps send canonical functions to handlers that return SQL text blocks,
 * constants and casts get PostgreSQL literal and cast syntax, and skip and limit nodes become an
 * offset/limit clause on a PgSqlSelectStatement.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data;
using System.Globalization;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Common;
using System.Data.Entity.Core.Common;

using JallaRel.Common.Entity;
using JallaRel.Common;

namespace JallaRel.PostgreSql.Entity
{
    internal partial class PgSqlTreeTranslator : CommandTreeTranslator
    {
        /// <summary>
        /// Backing field for GetInstance; it stays null until the first call.
        /// </summary>
        private static PgSqlTreeTranslator _instance;

        protected override void ApplyParameterType(DbParameterBase parameter, TypeUsage type)
        {
            // Parameter typing is not done here; it is handed to the shared expression writer
            // obtained from PgSqlCommandBuilder.
            PgSqlCommandBuilder.PgSqlExpressionWriter.GetShared().BindParameter(parameter, type);
        }

        protected override void InitializeFunctionMaps()
        {
            // Canonical ToLower and ToUpper are renamed to PostgreSQL's lower() and upper().
            _toUpperOrToLowerMethodMapping = new Dictionary<string, string>();
            _toUpperOrToLowerMethodMapping.Add("tolower", "lower");
            _toUpperOrToLowerMethodMapping.Add("toupper", "upper");

            // Each key is a lowercase canonical function name mapped to the handler that emits its
            // SQL. Dictionary.Add throws on a duplicate key, so each name can be registered only
            // once.
            _functionMapping = new Dictionary<string, SqlFunctionHandler>();

            // add the rest of the canonical functions
            _functionMapping.Add("right", RightFunctionHandler);
            _functionMapping.Add("left", LeftFunctionHandler);
            _functionMapping.Add("indexof", IndexOfFunctionHandler);
            _functionMapping.Add("currentdatetime", CurrentDateTimeFunctionHandler);
            _functionMapping.Add("currentutcdatetime", CurrentUtcDateTimeFunctionHandler);
            // All seven date-part names share one handler, which chooses the EXTRACT field from
            // the function's own name.
            _functionMapping.Add("year", DatePartFunctionHandler);
            _functionMapping.Add("month", DatePartFunctionHandler);
            _functionMapping.Add("day", DatePartFunctionHandler);
            _functionMapping.Add("hour", DatePartFunctionHandler);
            _functionMapping.Add("minute", DatePartFunctionHandler);
            _functionMapping.Add("second", DatePartFunctionHandler);
            _functionMapping.Add("millisecond", DatePartFunctionHandler);
            // The three binary bitwise functions have separate emitters that differ only in the
            // operator they write between the two arguments.
            _functionMapping.Add("bitwiseand", EmitBinaryBitwiseFunction);
            _functionMapping.Add("bitwiseor", EmitBinaryBitwiseOrFunction);
            _functionMapping.Add("bitwisexor", EmitBinaryBitwiseXorFunction);
            _functionMapping.Add("bitwisenot", EmitUnaryBitwiseFunction);
            _functionMapping.Add("concat", ConcatFunctionHandler);
        }

        #region Function Handlers

        /// <summary>
        /// Converts the CANONICAL functions RIGHT into the equivalent SUBSTRING function.
        /// </summary>
        ISqlFragment RightFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            // Emits substring(s, length(s) - n + 1, n). Each argument is visited twice, so its SQL
            // text appears twice in the output. Example: s = 'abcdef' and n = 2 give start 6 - 2 +
            // 1 = 5 and length 2, which is 'ef'.
            SqlTextBlock sql = new SqlTextBlock();

            sql.Add("substring(");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(", length(");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(") - ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(" + 1, ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            return sql;
        }

        /// <summary>
        /// Converts the CANONICAL functions LEFT into the equivalent SUBSTRING function.
        /// </summary>
        ISqlFragment LeftFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // Emits substring(s, 1, n), the first n characters, because PostgreSQL substring
            // positions start at 1. Example: s = 'abcdef' and n = 2 give 'ab'.
            sql.Add("substring(");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(", 1, ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            return sql;
        }

        /// <summary>
        /// Converts the CANONICAL functions INDEXOF into POSITION function.
        /// </summary>
        ISqlFragment IndexOfFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // Emits position(arg0 in arg1), with the first argument on the left of in. PostgreSQL
            // returns a 1-based position, or 0 when there is no match.
            sql.Add("position(");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(" in ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            // A call with three or more arguments, such as one with a start position, is not
            // translated and throws NotSupportedException.
            if (expression.Arguments.Count > 2)
            {
                throw new NotSupportedException();
            }

            return sql;
        }

        /// <summary>
        /// Converts the CANONICAL functions CURRENTDATETIME to the Postgres equivalent function CURRENT_TIMESTAMP.
        /// </summary>
        ISqlFragment CurrentDateTimeFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // Emitted without parentheses because CURRENT_TIMESTAMP is an SQL keyword, not a
            // function call.
            sql.Add("CURRENT_TIMESTAMP");
            return sql;
        }

        /// <summary>
        /// Converts the CANONICAL functions CURRENTUTCDATETIME to the Postrges equivalent CURRENT_TIMESTAMP AT TIME ZONE 'UTC'.
        /// </summary>
        ISqlFragment CurrentUtcDateTimeFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // Converts the current timestamp to UTC wall-clock time. In PostgreSQL, AT TIME ZONE
            // on a timestamp with time zone yields a timestamp without time zone.
            sql.Add("CURRENT_TIMESTAMP AT TIME ZONE 'UTC'");
            return sql;
        }

        /// <summary>
        /// Converts the CANONICAL functions Year, Month, Day, Hour, Minute, Second and Millisecond to the Postgres equivalent EXTRACT function.
        /// </summary>
        ISqlFragment DatePartFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            sql.Add("EXTRACT(");

            // Upper-casing lets the switch match the function name in whatever case it arrives.
            string functionName = expression.Function.Name.ToUpperInvariant();

            switch (functionName)
            {
                case "YEAR":
                case "MONTH":
                case "DAY":
                case "HOUR":
                case "MINUTE":
                case "SECOND":
                    sql.Add(functionName);
                    break;
                // MILLISECOND is the only name that changes, because PostgreSQL's EXTRACT field is
                // MILLISECONDS. Example: Millisecond(x) becomes EXTRACT(MILLISECONDS FROM (x)).
                case "MILLISECOND":
                    sql.Add("MILLISECONDS");
                    break;
                default:
                    // Reached only if a function name outside these seven is routed to this
                    // handler.
                    throw new InvalidOperationException(string.Format("Unknown modifier '{0}' for EXTRACT function", functionName));
            }            

            // The argument gets its own parentheses, so any expression text forms a single operand
            // of FROM.
            sql.Add(" FROM (");
            
            // Arguments of date part
            if (expression.Arguments.Count == 1)            
                sql.Add(expression.Arguments[0].Accept(translator));            
            else                            
                throw new ArgumentException(functionName + " function should have exactly one argument");                

            sql.Add("))");

            return sql;
        }

        /// <summary>
        /// Translates Canonical function BITWISEAND to
        ///     (arg0 &amp; arg1)
        /// </summary>
        ISqlFragment EmitBinaryBitwiseFunction(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // The outer parentheses keep the bitwise operation grouped when the fragment sits
            // inside a larger expression.
            sql.Add("(");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(" & ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            return sql;
        }

        /// <summary>
        /// Translates Canonical function BITWISEOR to
        ///     (arg0 | arg1)
        /// </summary>
        ISqlFragment EmitBinaryBitwiseOrFunction(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            sql.Add("(");
            sql.Add(expression.Arguments[0].Accept(translator));
            // | is PostgreSQL's bitwise OR on integer operands.
            sql.Add(" | ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            return sql;
        }

        /// <summary>
        /// Translates Canonical function BITWISEXOR to
        ///     (arg0 # arg1)
        /// </summary>
        ISqlFragment EmitBinaryBitwiseXorFunction(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            sql.Add("(");
            sql.Add(expression.Arguments[0].Accept(translator));
            // # is PostgreSQL's bitwise XOR operator; ^ would mean exponentiation there.
            sql.Add(" # ");
            sql.Add(expression.Arguments[1].Accept(translator));
            sql.Add(")");

            return sql;
        }


        ISqlFragment ConcatFunctionHandler(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // Emits arg0 || arg1 with no surrounding parentheses. Only the first two arguments are
            // read.
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(" || ");
            sql.Add(expression.Arguments[1].Accept(translator));

            return sql;
        }

        /// <summary>
        /// Translates Canonical function BITWISENOT to binary flipping
        ///   ( ~ arg0 ) 
        /// </summary>
        ISqlFragment EmitUnaryBitwiseFunction(CommandTreeTranslator translator, DbFunctionExpression expression)
        {
            SqlTextBlock sql = new SqlTextBlock();

            // ~ is PostgreSQL's unary bitwise NOT.
            sql.Add("( ~ ");
            sql.Add(expression.Arguments[0].Accept(translator));
            sql.Add(")");

            return sql;
        }

        #endregion

        /// <summary>
        /// Builds the provider command for a supported tree and wraps it with what is needed to
        /// read results. A query carries its column names; a modification or function tree carries
        /// its result types, returning parameter names and ref-cursor flag. Any other tree type
        /// throws NotSupportedException.
        /// </summary>
        internal DbCommand CreateCommand(DbCommandTree tree, DbConnection connection, DbProviderManifest providerManifest)
        {
            if (tree == null)
                throw new ArgumentNullException("tree");

            PgSqlCommand command = connection != null ? (PgSqlCommand)connection.CreateCommand() : new PgSqlCommand();
            // The command is detached even when a connection created it, so the returned command
            // never carries a connection.
            command.Connection = null;
            // FetchAll is set on every command built here, for query and non-query trees alike.
            command.FetchAll = true;
            command.CommandType = CommandType.Text;

            List<string> columnNames = null;
            List<Type> resultTypes = null;

            if (tree is DbQueryCommandTree)
            {
                // Each tree parameter becomes a PgSqlParameter, set up by the base
                // InitializeParameter and added in the tree's parameter order.
                foreach (KeyValuePair<string, TypeUsage> queryParameter in tree.Parameters)
                {
                    PgSqlParameter parameter = new PgSqlParameter();
                    InitializeParameter(parameter, queryParameter);
                    command.Parameters.Add(parameter);
                }

                // The SQL text comes from a new translator instance, not this one. GenerateSql
                // also returns the output column names, which are passed to the result.
                command.CommandText = new PgSqlTreeTranslator().GenerateSql((DbQueryCommandTree)tree, out columnNames);
                return new PgSqlCommandResult(command, columnNames, null);
            }

            // Non-query trees get their SQL from the builder. It writes into command and records
            // the returning parameter names and whether the result is a ref cursor; both are read
            // when the result is built.
            PgSqlCommandBuilder builder = new PgSqlCommandBuilder();

            if (tree is DbUpdateCommandTree)
            {
                DbUpdateCommandTree updateTree = (DbUpdateCommandTree)tree;
                // Result types are computed only when the tree has a Returning projection;
                // otherwise resultTypes stays null.
                if (updateTree.Returning != null)
                    resultTypes = GetResultTypes(updateTree.Returning);
                builder.GenerateUpdate(updateTree, command, providerManifest);
            }
            else if (tree is DbInsertCommandTree)
            {
                DbInsertCommandTree insertTree = (DbInsertCommandTree)tree;
                if (insertTree.Returning != null)
                    resultTypes = GetResultTypes(insertTree.Returning);
                builder.GenerateInsert(insertTree, command, providerManifest);
            }
            else if (tree is DbDeleteCommandTree)
            {
                builder.GenerateDelete((DbDeleteCommandTree)tree, command, providerManifest);
            }
            else if (tree is DbFunctionCommandTree)
            {
                builder.GenerateFunctionCommand((DbFunctionCommandTree)tree, command, providerManifest);
            }
            else
            {
                throw new NotSupportedException(string.Format("CommandTree type {0} is not supported.", tree.GetType().FullName));
            }

            // Column names are null on this path. The builder state collected during generation
            // goes into the result.
            return new PgSqlCommandResult(command, null, resultTypes, builder.returningParameterNames, builder.hasRefCursorResult);
        }

        public override ISqlFragment Visit(DbCastExpression expression)
        {
            return base.Visit(expression);
        }

        public override ISqlFragment Visit(DbConstantExpression expression)
        {
            PrimitiveTypeKind constantType;
            SqlTextBlock sql = new SqlTextBlock();

            // A constant whose type has no primitive kind cannot be written as a literal and
            // throws NotSupportedException.
            if (!DbTypeMapper.TryGetPrimitiveTypeKind(expression.ResultType, out constantType))
                throw new NotSupportedException();

            switch (constantType)
            {
                case PrimitiveTypeKind.Boolean:
                    // Booleans are written as the PostgreSQL literals true and false.
                    sql.Add((bool)expression.Value ? "true" : "false");
                    return sql;
                case PrimitiveTypeKind.Time:
                    sql.Add("CAST(");

                    TimeSpan subsetSeconds = (TimeSpan)expression.Value;
                    // A TimeSpan shorter than a day is cast to TIME; otherwise the day count is
                    // prefixed and the value is cast to INTERVAL. Example: 1 h 2 min 3 s 7 ms
                    // gives '1:2:3.007' AS TIME, and adding 2 days gives '2 1:2:3.007' AS
                    // INTERVAL. Only milliseconds are padded, to three digits.
                    if (subsetSeconds.Days == 0)
                    {
                        sql.Add(EscapeSingleQuote(string.Format("{0}:{1}:{2}.{3:D3}", subsetSeconds.Hours, subsetSeconds.Minutes, subsetSeconds.Seconds, subsetSeconds.Milliseconds)));
                        sql.Add(" AS TIME)");
                    }
                    else
                    {
                        sql.Add(EscapeSingleQuote(string.Format("{0} {1}:{2}:{3}.{4:D3}", subsetSeconds.Days, subsetSeconds.Hours, subsetSeconds.Minutes, subsetSeconds.Seconds, subsetSeconds.Milliseconds)));
                        sql.Add(" AS INTERVAL)");
                    }

                    return sql;
                case PrimitiveTypeKind.DateTime:
                    sql.Add("CAST(");

                    DateTime time = (DateTime)expression.Value;
                    // Fractional seconds are kept to the microsecond, the server's timestamp precision.
                    sql.Add(EscapeSingleQuote(time.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)));

                    sql.Add(" AS ");
                    // The EDM type name DateTime is written as TimeStamp; any other name is used
                    // as the cast target as it stands.
                    var typeName = expression.ResultType.EdmType.Name;
                    sql.Add(typeName == "DateTime" ? "TimeStamp" : typeName);

                    sql.Add(")");
                    return sql;
            }

            // Other primitive kinds, such as numbers and strings, use the base class's literal
            // formatting.
            return base.Visit(expression);
        }

        /// <summary>
        /// Turns Skip into the offset of a select statement, with the sort order applied first, and
        /// keeps any limit already on that statement.
        /// </summary>
        public override ISqlFragment Visit(DbSkipExpression expression)
        {
            AliasSymbol limittedInput;

            PgSqlSelectStatement input = (PgSqlSelectStatement)VisitAsSqlSelectExpression(expression.Input.Expression, expression.Input.VariableName, expression.Input.VariableType, out limittedInput);

            // When IsCompatible reports that the input statement cannot take an offset as it is,
            // the input is wrapped in a new outer select, and the offset goes on that outer
            // statement.
            if (!IsCompatible(input, expression.ExpressionKind))
            {
                input = (PgSqlSelectStatement)CreateNewSelectExpression(
                    input,
                    expression.Input.VariableName,
                    expression.Input.VariableType,
                    out limittedInput);
            }

            // Sort keys are added before the offset is set, so the skipped rows follow the
            // requested order.
            AddSortKeys(input, expression.Input.VariableName, limittedInput, expression.SortOrder);

            LimitOffsetClause offset;

            // The skip count fills the offset part of the clause. A limit already present on the
            // input is carried over, so it is not lost when the clause is replaced.
            if (input.GetLimitOffset() == null)
                offset = new LimitOffsetClause(GetSimpleValue(expression.Count), null);
            else
                offset = new LimitOffsetClause(GetSimpleValue(expression.Count), input.GetLimitOffset().Limit());

            input.SetLimitOffset(offset);

            return input;
        }

        /// <summary>
        /// Turns Limit into the limit part of the clause, keeping any offset already on the
        /// statement. Example: if the input already holds offset 10 and is reused, Limit 5 yields
        /// offset 10 with limit 5.
        /// </summary>
        public override ISqlFragment Visit(DbLimitExpression expression)
        {
            PgSqlSelectStatement input = (PgSqlSelectStatement)VisitAsSqlSelectExpression(expression.Argument, false);

            AliasSymbol limittedInput;

            if (!IsCompatible(input, expression.ExpressionKind))
            {
                // If the input cannot take a limit, it is wrapped in a new select aliased "top",
                // whose variable type comes from DbTypeMapper, and DefineOutputColumn is then
                // called for that alias.
                TypeUsage varType = DbTypeMapper.GetEdmValueTypeUsage(expression.Argument.ResultType);

                input = (PgSqlSelectStatement)CreateNewSelectExpression(input, "top", varType, out limittedInput);

                DefineOutputColumn(input, "top", limittedInput, false);
            }

            LimitOffsetClause offset;

            if (input.GetLimitOffset() == null)
            {
                offset = new LimitOffsetClause(null, GetSimpleValue(expression.Limit));
            }
            else
            {
                offset = new LimitOffsetClause(input.GetLimitOffset().Offset(), GetSimpleValue(expression.Limit));
            }

            input.SetLimitOffset(offset);

            return input;
        }

        protected override SelectStatement CreateStatement()
        {
            // Statements created by the base class are PgSqlSelectStatement, which the casts in
            // the skip and limit visitors rely on.
            return new PgSqlSelectStatement();
        }

        internal override string QuoteIdentifier(string identifier)
        {
            // Identifier quoting is left to PostgreSqlSchemaHelper.FormatIdentifier.
            return PostgreSqlSchemaHelper.FormatIdentifier(identifier);
        }

        /// <summary>
        /// Appends " value::type", PostgreSQL's cast shorthand, with the type name chosen from the
        /// primitive kind and, for strings and decimals, from its facets.
        /// </summary>
        protected override void AppendCastExpression(SqlTextBlock sql, object value, TypeUsage type)
        {
            PrimitiveType primitiveType = (PrimitiveType)type.EdmType;
            string typeName = null;
            bool isFixedLength = false;
            int maxLength = 0;
            string lengthText = "65536";
            bool isUnicode = true;
            byte precision = 0;
            byte scale = 0;

            switch (primitiveType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Binary:
                    typeName = "bytea";
                    break;
                case PrimitiveTypeKind.String:
                    isUnicode = DbTypeMapper.GetFacetValueOrDefault<bool>(type, FacetNames.UnicodeFacet);
                    isFixedLength = DbTypeMapper.GetFacetValueOrDefault<bool>(type, FacetNames.FixedLengthFacet);
                    maxLength = DbTypeMapper.GetFacetValueOrDefault<int>(type, FacetNames.MaxLengthFacet);
                    // && binds tighter than ||, so a max length of 1073741823 on a Unicode string
                    // or int.MaxValue on a non-Unicode string becomes 65535; any other value is
                    // used as it is. Example: a variable-length Unicode string with MaxLength 50
                    // becomes varchar(50), and with 1073741823 becomes varchar(65535).
                    if (isUnicode && maxLength == 1073741823 || !isUnicode && maxLength == int.MaxValue)
                        lengthText = "65535";
                    else
                        lengthText = maxLength.ToString(CultureInfo.InvariantCulture);
                    if (isFixedLength)
                        typeName = "char(" + lengthText + ")";
                    else
                        typeName = "varchar(" + lengthText + ")";
                    break;
                case PrimitiveTypeKind.Time:
                    typeName = "time";
                    break;
                case PrimitiveTypeKind.DateTime:
                    typeName = "timestamp";
                    break;
                case PrimitiveTypeKind.Single:
                    typeName = "real";
                    break;
                case PrimitiveTypeKind.Double:
                    typeName = "double precision";
                    break;
                case PrimitiveTypeKind.Decimal:
                    // Precision must be 1 to 38 and at least the scale, or ApplicationException is
                    // thrown. Example: precision 10 and scale 2 give numeric(10,2); precision 5
                    // with scale 7 throws.
                    precision = DbTypeMapper.GetFacetValueOrDefault<byte>(type, FacetNames.PrecisionFacet);
                    if (precision <= 0)
                        throw new ApplicationException("decimal precision must be greater than zero");
                    scale = DbTypeMapper.GetFacetValueOrDefault<byte>(type, FacetNames.ScaleFacet);
                    if (precision < scale)
                        throw new ApplicationException("decimalPrecision must be greater or equal to decimalScale");
                    if (precision > 38)
                        throw new ApplicationException("decimalPrecision must be less than or equal to 38");
                    typeName = string.Concat("numeric(", precision, ",", scale, ")");
                    break;
                // Byte and SByte are widened to smallint because PostgreSQL has no one-byte
                // integer type.
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                    typeName = "smallint";
                    break;
                case PrimitiveTypeKind.Int32:
                    typeName = "int";
                    break;
                case PrimitiveTypeKind.Int64:
                    typeName = "bigint";
                    break;
                case PrimitiveTypeKind.Boolean:
                    typeName = "boolean";
                    break;
                case PrimitiveTypeKind.Guid:
                    // Casts to Guid are rejected with NotSupportedException.
                    throw new NotSupportedException("Casting to 'System.Guid' type is not supported.");
            }

            sql.Add(" ");
            sql.Add(value);
            sql.Add("::");
            sql.Add(typeName);
        }

        /// <summary>
        /// Creates one translator lazily on the first call and returns that same object on later
        /// calls; the null check and assignment take no lock.
        /// </summary>
        internal static PgSqlTreeTranslator GetInstance()
        {
            if (_instance == null)
                _instance = new PgSqlTreeTranslator();
            return _instance;
        }
    }
}
