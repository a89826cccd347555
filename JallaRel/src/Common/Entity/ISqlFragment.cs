/*
 * Declares the contract by which a SQL fragment writes itself through an indented writer and
 * translator.
 */
namespace JallaRel.Common.Entity
{
	internal interface ISqlFragment
	{
		void Render(IndentedSqlWriter writer, CommandTreeTranslator translator);
	}
}
