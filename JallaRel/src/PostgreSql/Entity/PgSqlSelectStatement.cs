/*
 * Adds a PostgreSQL limit and offset to a select statement: RenderTail writes the
 * LimitOffsetClause after ORDER BY when one is set, and nothing when it is null.
 */
using System.CodeDom.Compiler;
using System.Data.Entity.Core.Metadata.Edm;
using System.Diagnostics.CodeAnalysis;
using JallaRel.Common.Entity;

namespace JallaRel.PostgreSql.Entity
{
    internal class PgSqlSelectStatement : SelectStatement
    {
        private LimitOffsetClause _limitOffset;

        protected override void RenderTail(IndentedSqlWriter writer, CommandTreeTranslator context)
        {
            if (this.GetLimitOffset() != null)
            {
                this.GetLimitOffset().Render(writer, context);
            }
        }

        internal LimitOffsetClause GetLimitOffset()
        {
            return _limitOffset;
        }

        internal void SetLimitOffset(LimitOffsetClause limitOffset)
        {
            _limitOffset = limitOffset;
        }
    }
}
