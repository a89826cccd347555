/*
 * Specializes the modification command builder for PostgreSQL: identifiers go through
 * PostgreSqlSchemaHelper.FormatIdentifier, parameters are PgSqlParameter objects, and property and
 * table expressions render as formatted names. It adds a returning clause and gives empty updates
 * a query that returns no rows. Function parameters typed as returning refcursor or record become
 * refcursor return values, and their names are kept in fields. Type binding for the other function
 * parameters goes through one static writer shared by all builders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Globalization;
using System.Data;
using JallaRel.Common;
using JallaRel.Common.Entity;
using JallaRel.PostgreSql;


namespace JallaRel.PostgreSql.Entity
{

    #region PgSqlCommandBuilder

    // Builds PostgreSQL insert, update, delete and function commands
    internal class PgSqlCommandBuilder : DmlCommandBuilder
    {
        protected override ExpressionSqlWriter CreateWriter(StringBuilder commandText, DbModificationCommandTree tree, bool isUsedForReturning)
        {
            return new PgSqlExpressionWriter(commandText, tree, isUsedForReturning);
        }

        protected override ExpressionSqlWriter GetSharedWriter()
        {
            return PgSqlExpressionWriter.GetShared();
        }

        protected override void AppendReturning(StringBuilder commandText, DbModificationCommandTree tree, ExpressionSqlWriter inputStatement, DbExpression returning, DbProviderManifest providerManifest)
        {
            if (returning != null)
            {
                // The same writer visits the returning expression, and a comment carrying
                // PostgreSqlSchemaHelper.ReturningGuidTag is appended after it.
                commandText.Append("returning ");
                returning.Accept(inputStatement);
                commandText.AppendFormat(CultureInfo.InvariantCulture, "/*{0}*/ ", PostgreSqlSchemaHelper.ReturningGuidTag);
            }
        }

        protected override void HandleEmptyUpdate(DbUpdateCommandTree tree, DbCommand command, ExpressionSqlWriter statementBuilder)
        {
            if (tree.Returning != null)
            {
                throw new NotSupportedException("ReturningSql generation is not supported for empty updates");
            }
            else
            {
                // The base builder returns before writing text or parameters, so this query with a
                // false condition becomes the whole command and yields no rows.
                command.CommandText = "select 1 where 1=0";
            }
        }

        internal override DbParameterBase CreateParameter()
        {
            return new PgSqlParameter();
        }

        
        internal override string QuoteName(string name)
        {
            return PostgreSqlSchemaHelper.FormatIdentifier(name);
        }
        

        protected override void AddFunctionParameters(EdmFunction function, DbCommand command)
        {
            // The list and the refcursor flag are per builder and reset on each call, so they only
            // describe the last function built.
            returningParameterNames.Clear();
            hasRefCursorResult = false;

            foreach (FunctionParameter parameter in function.Parameters)
            {
                // Create the PgSqlParameter.
                PgSqlParameter param = (PgSqlParameter) this.CreateParameter();

                param.ParameterName = parameter.Name;
                string typeName = parameter.TypeUsage.EdmType.Name;
                if (parameter.Mode == ParameterMode.In)
                {
                    // Only In-mode parameters with one of these two type names take this path, and
                    // they skip DbTypeMapper and the shared writer. Only refcursor sets the flag,
                    // so a record result leaves it false.
                    if (typeName == "returning refcursor" || typeName == "returning record")
                    {
                        param.PgSqlType = PgSqlType.RefCursor;
                        param.Direction = ParameterDirection.ReturnValue;
                        returningParameterNames.Add(param.ParameterName);
                        if (typeName == "returning refcursor")
                            hasRefCursorResult = true;
                        command.Parameters.Add(param);
                        continue;
                    }
                }

                DbTypeMapper.ConfigureParameter(param, parameter.TypeUsage);

                PgSqlExpressionWriter.GetShared().BindParameter(param, parameter.TypeUsage);

                command.Parameters.Add(param);
            }
        }
        /// <summary>
        /// Names of the parameters that the last AddFunctionParameters call turned into refcursor
        /// return values.
        /// </summary>
        internal List<string> returningParameterNames = new List<string>();

        internal bool hasRefCursorResult = false;

        #region PgSqlExpressionWriter

        internal class PgSqlExpressionWriter : ExpressionSqlWriter
        {
            /// <summary>
            /// Static, so one writer serves every builder; GetShared creates it with the
            /// parameterless constructor on the first call.
            /// </summary>
            protected static ExpressionSqlWriter sharedInstance;

            internal PgSqlExpressionWriter(StringBuilder commandText, DbModificationCommandTree tree, bool isUsedForReturning)
                : base(commandText, tree, isUsedForReturning)
            {
            }

            protected PgSqlExpressionWriter()
            {
            }

            public override void Visit(DbPropertyExpression expression)
            {
                // Columns are written by name only, with no table qualifier.
                sql.Append(PostgreSqlSchemaHelper.FormatIdentifier(expression.Property.Name));
            }

            public override void Visit(DbScanExpression expression)
            {
                // The target renders by its set's Name, with no schema prefix.
                sql.Append(PostgreSqlSchemaHelper.FormatIdentifier(expression.Target.Name));
            }

            internal override void ApplyValue(DbParameterBase parameter, object value, DbType dbType, TypeUsage type)
            {
                base.ApplyValue(parameter, value, dbType, type);
            }

            protected override DbParameterBase CreateNamedParameter(string name, object value)
            {
                return new PgSqlParameter(name, value);
            }

            public static ExpressionSqlWriter GetShared()
            {
                if (sharedInstance == null)
                {
                    sharedInstance = new PgSqlExpressionWriter();
                }
                return sharedInstance;
            }
        }

        #endregion
    }

    #endregion
}
