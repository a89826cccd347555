/*
 * PgSqlCommandResult wraps a DbCommand for PostgreSQL entity queries. Before execution,
 * CreateDataReader counts registry markers in the command text. It then either rewrites a schema
 * query's sort clause or answers table and routine-parameter queries from a fully fetched
 * PgSqlDataTable, and otherwise runs the command. With parameters, refcursor return parameters are
 * dropped, and with fetchCursor the call runs inside a new transaction and the command becomes
 * FETCH ALL from the returned cursor. TypedDataReader converts each column by type name or CLR
 * type and commits that transaction on Close. ReadTables fills the shared tableNames list, which a
 * following ReadFunctionParameters reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Data.Entity;
using System.Data.Common;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.Entity.Core.Metadata.Edm;
using JallaRel.Common.Entity;

namespace JallaRel.PostgreSql.Entity
{
	internal partial class PgSqlTreeTranslator : CommandTreeTranslator
	{
		/// <summary>
		/// Keeps returningParameterNames and fetchCursor beside the base command; the short
		/// constructor sets an empty name list and no cursor fetch.
		/// </summary>
		private class PgSqlCommandResult : CommandTreeTranslator.EntityCommandBase, ICloneable
		{
			private class TypedDataReader : CommandTreeTranslator.EntityCommandBase.EntityDataReader
			{
				public TypedDataReader(DbDataReader reader, List<string> typeNames, List<Type> clrTypes)
					: base(reader, typeNames, clrTypes)
				{
				}

				/// <summary>
				/// Null comes first because typed getters throw on DBNull. A name in typeNames wins
				/// over the type in clrTypes; unknown names fall through.
				/// </summary>
				protected override object ReadValue(int ordinal)
				{
					if (reader.IsDBNull(ordinal))
					{
						return DBNull.Value;
					}
					Type fieldType = reader.GetFieldType(ordinal);
					if (typeNames != null && ordinal < typeNames.Count)
					{
						// Matching ignores case, so "Int32" and "INT32" both reach GetInt32; an
						// unlisted name such as "byte" falls through to the clrTypes check.
						switch (typeNames[ordinal].ToLowerInvariant())
						{
						case "int16":
							return reader.GetInt16(ordinal);
						case "int32":
							return reader.GetInt32(ordinal);
						case "int64":
							return reader.GetInt64(ordinal);
						case "decimal":
							return reader.GetDecimal(ordinal);
						case "single":
							return reader.GetFloat(ordinal);
						case "double":
							return reader.GetDouble(ordinal);
						case "string":
							return reader.GetString(ordinal);
						case "time":
							// The provider value is cast, so a value not boxed as TimeSpan throws
							// InvalidCastException.
							return (TimeSpan)reader.GetValue(ordinal);
						case "datetime":
							return reader.GetDateTime(ordinal);
						case "boolean":
							return reader.GetBoolean(ordinal);
						case "guid":
							return reader.GetGuid(ordinal);
						case "binary":
							return reader.GetValue(ordinal);
						}
					}
					if (clrTypes != null && ordinal < clrTypes.Count)
					{
						Type type = clrTypes[ordinal];
						// Only mismatches are handled; when the provider type already equals the
						// expected type, the GetValue at the end returns it.
						if (fieldType != type)
						{
							if (type == typeof(string) && fieldType == typeof(BitArray))
							{
								return reader.GetString(ordinal);
							}
							if (type == typeof(DateTime) && fieldType == typeof(TimeSpan))
							{
								return reader.GetDateTime(ordinal);
							}
							if (type == typeof(string) && fieldType == typeof(TimeSpan))
							{
								return reader.GetString(ordinal);
							}
							// Any mismatched field type is handed to GetGuid when a Guid is
							// expected.
							if (type == typeof(Guid))
							{
								return reader.GetGuid(ordinal);
							}
						}
					}
					// Fallback when no hint applies, including when either list is null or shorter
					// than the column count.
					return reader.GetValue(ordinal);
				}

				/// <summary>
				/// Set only by CreateDataReader when fetchCursor is on; otherwise it stays null.
				/// </summary>
				internal DbTransaction cursorTransaction;

				/// <summary>
				/// Commits the transaction that kept a fetched refcursor open.
				/// </summary>
				public override void Close()
				{
					// The field is cleared after commit so a second Close does not commit again.
					base.Close();
					if (cursorTransaction != null)
					{
						cursorTransaction.Commit();
						cursorTransaction = null;
					}
				}
			}

			/// <summary>
			/// Created only when the command text contains markers; CheckReturningSupport reads it
			/// afterwards.
			/// </summary>
			private PostgreSqlProviderManifest serverInfo;

			/// <summary>
			/// tableNames is static: table names one command collects are matched by a later
			/// ReadFunctionParameters.
			/// </summary>
			static PgSqlCommandResult()
			{
				tableNames = new List<string>();
			}

			public PgSqlCommandResult(DbCommand command, List<string> typeNames, List<Type> clrTypes)
				: base(command, typeNames, clrTypes)
			{
				// An empty list means PrepareCursorCommand removes no refcursor parameters.
				returningParameterNames = new List<string>();
				fetchCursor = false;
			}

			public PgSqlCommandResult(DbCommand command, List<string> typeNames, List<Type> clrTypes, List<string> returningParameterNames, bool fetchCursor)
				: base(command, typeNames, clrTypes)
			{
				this.returningParameterNames = returningParameterNames;
				this.fetchCursor = fetchCursor;
			}

			private void SortTables()
			{
				// Replaces the generated ORDER BY with one sorting by the third and fourth
				// select-list columns.
				ReplaceCommandText("ORDER BY \"Project1\".\"Name\" ASC, \"Project1\".\"SchemaName\" ASC", " order by 3, 4 ", "ListTables failed");
			}

			private void SortViews()
			{
				ReplaceCommandText("ORDER BY \"Project1\".\"Name\" ASC, \"Project1\".\"SchemaName\" ASC", " order by 3, 4 ", "ListViews failed");
			}

			private void SortFunctions()
			{
				// The rewrite happens only when the text references every routine schema name in
				// the registry.
				if (MetaDataRegistry.ContainsAllItems(CommandText, MetaDataRegistry.RoutineSchemaNames))
				{
					ReplaceCommandText("ORDER BY \"Project3\".\"C3\" ASC, \"Project3\".\"C2\" ASC", " order by 3, 4 ", "ListFunctions failed");
				}
			}

			private DbDataReader ReadTables()
			{
				// Null tells CreateDataReader to execute the command normally.
				if (!MetaDataRegistry.ContainsAllItems(CommandText, MetaDataRegistry.TableSchemaNames))
				{
					return null;
				}
				PgSqlDataTable pgSqlDataTable = new PgSqlDataTable((PgSqlCommand)command, (PgSqlConnection)Connection);
				pgSqlDataTable.FetchAll = true;
				pgSqlDataTable.Open();
				// Cleared first so names from an earlier tables query do not linger; each key is
				// catalog.schema.name, stored once even when several rows share it.
				tableNames.Clear();
				foreach (DataRow row in pgSqlDataTable.Rows)
				{
					string text = $"{row["CatalogName"]}.{row["SchemaName"]}.{row["Name"]}";
					if (!tableNames.Contains(text))
					{
						tableNames.Add(text);
					}
				}
				// Rows come from the already loaded table rather than a second execution.
				return new DataTableReader(pgSqlDataTable);
			}

			private DbDataReader ReadFunctionParameters()
			{
				if (!MetaDataRegistry.ContainsAllItems(CommandText, MetaDataRegistry.RoutineParameterSchemaNames))
				{
					return null;
				}
				PgSqlDataTable pgSqlDataTable = new PgSqlDataTable((PgSqlCommand)command, (PgSqlConnection)Connection);
				pgSqlDataTable.FetchAll = true;
				pgSqlDataTable.Open();
				// Clone gives an empty table with the same columns to receive the rewritten rows.
				PgSqlDataTable resultTable = (PgSqlDataTable)pgSqlDataTable.Clone();
				// groupClosed false means rows of the routine in lastSchema/lastName follow its
				// split result row; recordClosed false means the same for a record routine whose
				// OUT rows are dropped.
				bool groupClosed = true;
				string lastSchema = "";
				string lastName = "";
				bool recordClosed = true;
				foreach (DataRow row in pgSqlDataTable.Rows)
				{
					DataRow dataRow = resultTable.NewRow();
					dataRow.ItemArray = row.ItemArray;
					int schemaColumn = 1;
					int nameColumn = 2;
					int typeColumn = 3;
					int resultColumn = 5;
					int parameterNameColumn = 8;
					int parameterTypeColumn = 9;
					int directionColumn = 10;
					bool isResult = (bool)dataRow[resultColumn];
					string typeName = (dataRow.IsNull(typeColumn) ? string.Empty : ((string)dataRow[typeColumn]));
					bool hasParameter = !dataRow.IsNull(parameterNameColumn) && (string)dataRow[parameterNameColumn] != string.Empty;
					if (hasParameter)
					{
						_ = (string)dataRow[parameterTypeColumn];
					}
					string direction = (hasParameter ? ((string)dataRow[directionColumn]) : string.Empty);
					string schema = (string)dataRow[schemaColumn];
					string name = (string)dataRow[nameColumn];
					bool addRow = false;
					// Later rows of the same routine lose the result flag and return type, so only
					// the synthetic row carries the result; a new routine reopens detection.
					if (!groupClosed)
					{
						if (lastSchema == schema && lastName == name)
						{
							dataRow[resultColumn] = false;
							dataRow[typeColumn] = DBNull.Value;
						}
						else
						{
							groupClosed = true;
						}
					}
					// A record routine's OUT parameters are its columns and are skipped; its IN
					// parameters stay.
					if (!recordClosed)
					{
						if (lastSchema != schema || lastName != name)
						{
							recordClosed = true;
						}
						else if (direction == "OUT")
						{
							continue;
						}
					}
					// A result row returning refcursor, record or a table collected in tableNames
					// becomes a synthetic "result" IN parameter. For a parameterless refcursor
					// function, the row itself is rewritten and yields one row. For f(x IN) it
					// yields the result row plus the x row.
					if (groupClosed && isResult && (typeName == "refcursor" || typeName == "record" || tableNames.Contains(typeName)))
					{
						DataRow resultRow = dataRow;
						// The row also describes a real parameter, so the result is copied into a
						// new row, and the original is kept as a plain parameter row added below.
						if (hasParameter)
						{
							groupClosed = false;
							addRow = true;
							lastSchema = (string)dataRow[schemaColumn];
							lastName = (string)dataRow[nameColumn];
							resultRow = resultTable.NewRow();
							resultRow.ItemArray = dataRow.ItemArray;
							dataRow[resultColumn] = false;
							dataRow[typeColumn] = DBNull.Value;
						}
						resultRow[parameterNameColumn] = "result";
						resultRow[parameterTypeColumn] = ((typeName == "refcursor") ? "returning refcursor" : "returning record");
						resultRow[directionColumn] = "IN";
						// The synthetic row is stored as an ordinary parameter, not as a result.
						resultRow[resultColumn] = false;
						resultRow[typeColumn] = DBNull.Value;
						resultTable.Rows.Add(resultRow);
						// For record routine f(a IN, b OUT, c IN): result, a and c are kept, b
						// skipped; an OUT first parameter is dropped too.
						if (typeName == "record")
						{
							if (direction == "OUT")
							{
								addRow = false;
							}
							recordClosed = false;
						}
					}
					else
					{
						// Rows of routines without such a result pass through unchanged.
						addRow = true;
					}
					if (addRow)
					{
						resultTable.Rows.Add(dataRow);
						addRow = false;
					}
				}
				// Table-typed results are recognised only after a tables query has filled
				// tableNames.
				tableNames.Clear();
				return new DataTableReader(resultTable);
			}

			protected override CommandTreeTranslator.EntityCommandBase.EntityDataReader CreateDataReader(CommandBehavior behavior)
			{
				// The marker count picks the branch: 1 with the tables or views schema name
				// reorders, 2 reorders functions, 8 reads tables, 6 reads routine parameters, and
				// other counts only run the command.
				int markerCount = MetaDataRegistry.CountMarkerOccurrences(CommandText);
				DbDataReader dbDataReader = null;
				if (markerCount > 0)
				{
					// Built before the branches so CheckReturningSupport can read it.
					serverInfo = new PostgreSqlProviderManifest((PgSqlConnection)Connection, !CommandText.Contains(PostgreSqlSchemaHelper.ReturningGuidTag));
					if (markerCount == 1 && CommandText.Contains(MetaDataRegistry.TablesSchemaName))
					{
						SortTables();
					}
					if (markerCount == 1 && CommandText.Contains(MetaDataRegistry.ViewsSchemaName))
					{
						SortViews();
					}
					if (markerCount == 2)
					{
						SortFunctions();
					}
					if (markerCount == 8)
					{
						dbDataReader = ReadTables();
					}
					if (markerCount == 6)
					{
						dbDataReader = ReadFunctionParameters();
					}
					// Throws before execution when the server is older than 8.2.
					if (CommandText.Contains(PostgreSqlSchemaHelper.ReturningGuidTag))
					{
						CheckReturningSupport(Connection);
					}
				}
				// PrepareCursorCommand may replace the command text, so it must run before
				// ExecuteReader.
				if (command.Parameters.Count > 0)
				{
					PrepareCursorCommand();
				}
				// A reader from ReadTables or ReadFunctionParameters replaces ExecuteReader; with
				// fetchCursor the command's transaction passes to the reader for Close to commit.
				return new TypedDataReader((dbDataReader != null) ? dbDataReader : command.ExecuteReader(behavior), typeNames, clrTypes) { cursorTransaction = fetchCursor ? command.Transaction : null };
			}

			private void PrepareCursorCommand()
			{
				// Iterates backwards so removing a parameter does not shift indexes still to be
				// visited.
				for (int i = command.Parameters.Count - 1; i >= 0; i--)
				{
					PgSqlParameter pgSqlParameter = (PgSqlParameter)command.Parameters[i];
					if (pgSqlParameter.PgSqlType == PgSqlType.RefCursor && returningParameterNames.Contains(pgSqlParameter.ParameterName))
					{
						command.Parameters.Remove(pgSqlParameter);
					}
				}
				if (!fetchCursor)
				{
					return;
				}
				// PostgreSQL closes cursors at transaction end, so the transaction must be open
				// before the call that returns the cursor name; the reader commits it on close.
				command.Transaction = command.Connection.BeginTransaction();
				// Runs the routine call; its scalar result is taken as the cursor name.
				object obj = command.ExecuteScalar();
				if (obj is string && !string.IsNullOrEmpty((string)obj))
				{
					command.Parameters.Clear();
					command.CommandType = CommandType.Text;
					// A returned name c1 yields FETCH ALL IN "c1"; which ExecuteReader then runs
					// as plain text without parameters.
					command.CommandText = $"FETCH ALL IN \"{obj}\";";
					return;
				}
				// A null, empty or non-string result rolls back the new transaction before
				// throwing.
				command.Transaction.Rollback();
				throw new InvalidOperationException("Can't fetch unknown refcursor");
			}

			private void CheckReturningSupport(DbConnection connection)
			{
				if (!serverInfo.IsVersion82OrLater)
				{
					throw new NotSupportedException("Refreshing rows is supported in PostgreSQL Server version 8.2 or higher");
				}
			}

			public override object Clone()
			{
				// Returns null when the wrapped command cannot be cloned; otherwise the clone
				// shares the type lists and returning names.
				if (command is ICloneable { } cloneable)
				{
					return new PgSqlCommandResult((DbCommand)cloneable.Clone(), typeNames, clrTypes, returningParameterNames, fetchCursor);
				}
				return null;
			}

			/// <summary>
			/// Explicit interface member delegating to the public override.
			/// </summary>
			object ICloneable.Clone()
			{
				return
					this.Clone();
			}
		}
	}
}
