/*
 * Makes every expression kind an error by default for writers of modification commands. Each Visit
 * overload of DbExpressionVisitor throws NotSupportedException naming the node's ExpressionKind,
 * and a derived writer overrides only the kinds it can turn into text. A node the writer does not
 * handle therefore stops generation with a clear message instead of being skipped and leaving
 * incomplete SQL.
 */
using System;
using System.Data.Entity.Core.Common.CommandTrees;

namespace JallaRel.Common.Entity
{
	#region ExpressionVisitorBase

	/// <summary>
	/// No kind is supported in a modification command unless a writer overrides its Visit.
	/// </summary>
	internal abstract class ExpressionVisitorBase : DbExpressionVisitor
	{
		/// <summary>
		/// This catch-all overload covers nodes that reach the visitor without a more specific
		/// overload. An override of any Visit here must not call base, because base throws.
		/// </summary>
		public override void Visit(DbExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbApplyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbArithmeticExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbCaseExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbCastExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbComparisonExpression expression) { throw Unsupported(expression); }
		/// <summary>
		/// Constants, property references, comparisons and parameter references stay errors too,
		/// until a derived writer supplies its own Visit for them.
		/// </summary>
		public override void Visit(DbConstantExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbCrossJoinExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbDerefExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbDistinctExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbElementExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbEntityRefExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbExceptExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbFilterExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbFunctionExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbGroupByExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbIntersectExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbIsEmptyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbIsNullExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbIsOfExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbJoinExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbLikeExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbLimitExpression expression) { throw Unsupported(expression); }
		/// <summary>
		/// Every remaining overload, down to variable references, follows the same pattern: it
		/// fails unless a writer overrides it.
		/// </summary>
		public override void Visit(DbNewInstanceExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbNotExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbNullExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbOfTypeExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbOrExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbParameterReferenceExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbProjectExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbPropertyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbQuantifierExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRefExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRefKeyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRelationshipNavigationExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbScanExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbSkipExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbSortExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbTreatExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbUnionAllExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbVariableReferenceExpression expression) { throw Unsupported(expression); }

		/// <summary>
		/// This returns the exception rather than throwing it, so each Visit throws it itself and
		/// the stack trace starts at that exact overload. For a DbLikeExpression the message reads
		/// "Like is not supported in a modification command."
		/// </summary>
		private static Exception Unsupported(DbExpression expression)
		{
			return new NotSupportedException(string.Format("{0} is not supported in a modification command.", expression.ExpressionKind));
		}
	}

	#endregion
}
