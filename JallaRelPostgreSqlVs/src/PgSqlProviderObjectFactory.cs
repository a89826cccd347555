namespace JallaRel.PostgreSql.Vs.DDEX
{
    #region PgSqlProviderObjectFactory

    /// <summary>
    /// The provider's object factory, offered to Visual Studio as a service by the package.
    /// </summary>
    public class PgSqlProviderObjectFactory
    { }
    #endregion
}
