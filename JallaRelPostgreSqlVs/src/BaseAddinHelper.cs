namespace JallaRel.Common.Addin
{
    #region BaseAddinHelper

    /// <summary>
    /// Holds the IDE's automation object for the package.
    /// </summary>
    public abstract class BaseAddinHelper
    {
        protected BaseAddinHelper(EnvDTE.DTE application)
        {
            Application = application;
        }

        public EnvDTE.DTE Application { get; }
    }
    #endregion
}
