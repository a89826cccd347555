using System;
using System.Data.Entity.Core.Common.CommandTrees;

namespace JallaRel.Common.Entity
{
	#region ExpressionVisitorBase

	/// <summary>
	/// Hands the kinds a modification command uses on to the VisitN methods; every other kind is
	/// not supported there.
	/// </summary>
	internal abstract class ExpressionVisitorBase : DbExpressionVisitor
	{
		public override void Visit(DbComparisonExpression expression) { Visit8(expression); }
		public override void Visit(DbConstantExpression expression) { Visit7(expression); }
		public override void Visit(DbIsNullExpression expression) { Visit6(expression); }
		public override void Visit(DbNewInstanceExpression expression) { Visit5(expression); }
		public override void Visit(DbNotExpression expression) { Visit4(expression); }
		public override void Visit(DbNullExpression expression) { Visit3(expression); }
		public override void Visit(DbOrExpression expression) { VisitOr(expression); }
		public override void Visit(DbScanExpression expression) { Visit2(expression); }
		public override void Visit(DbPropertyExpression expression) { Visit9(expression); }

		public virtual void Visit8(DbComparisonExpression expression) { throw Unsupported(expression); }
		public virtual void Visit7(DbConstantExpression expression) { throw Unsupported(expression); }
		public virtual void Visit6(DbIsNullExpression expression) { throw Unsupported(expression); }
		public virtual void Visit5(DbNewInstanceExpression expression) { throw Unsupported(expression); }
		public virtual void Visit4(DbNotExpression expression) { throw Unsupported(expression); }
		public virtual void Visit3(DbNullExpression expression) { throw Unsupported(expression); }
		public virtual void VisitOr(DbOrExpression expression) { throw Unsupported(expression); }
		public virtual void Visit2(DbScanExpression expression) { throw Unsupported(expression); }
		public virtual void Visit9(DbPropertyExpression expression) { throw Unsupported(expression); }

		public override void Visit(DbExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbApplyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbArithmeticExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbCaseExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbCastExpression expression) { throw Unsupported(expression); }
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
		public override void Visit(DbIsOfExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbJoinExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbLikeExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbLimitExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbOfTypeExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbParameterReferenceExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbProjectExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbQuantifierExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRefExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRefKeyExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbRelationshipNavigationExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbSkipExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbSortExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbTreatExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbUnionAllExpression expression) { throw Unsupported(expression); }
		public override void Visit(DbVariableReferenceExpression expression) { throw Unsupported(expression); }

		private static Exception Unsupported(DbExpression expression)
		{
			return new NotSupportedException(string.Format("{0} is not supported in a modification command.", expression.ExpressionKind));
		}
	}

	#endregion
}
