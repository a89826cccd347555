namespace JallaRel.PostgreSql.Addin
{
    #region PgSqlDataProviderPackageHelper

    /// <summary>
    /// Add-in helper of the PostgreSQL package.
    /// </summary>
    internal class PgSqlDataProviderPackageHelper : JallaRel.Common.Addin.BaseAddinHelper
    {
        public PgSqlDataProviderPackageHelper(EnvDTE.DTE dte) : base(dte)
        { }
    }
    #endregion
}
