/*
 * Base Visual Studio package for a data provider that also answers the IDE's installed-product
 * queries. Derived packages supply the name, details and ID through abstract properties, and each
 * query method copies the matching one out and returns 0 (S_OK). The splash bitmap and About-box
 * icon both report resource ID 0.
 */
namespace JallaRel.Common.Vs
{
    using System;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using JallaRel.Common.Addin;

    #region BaseDataPackage

    /// <summary>
    /// Base of the provider's Visual Studio package; the About box shows the provider's name, details and ID.
    /// </summary>
    public abstract class BaseDataPackage : Package, IVsInstalledProduct
    {
        /// <summary>
        /// Neither field is assigned here; derived packages set them.
        /// </summary>
        protected EnvDTE.DTE dte;
        protected BaseAddinHelper _addinHelper;

        protected abstract BaseAddinHelper AddinHelper { get; }
        protected abstract string ProviderName { get; }
        protected abstract string ProviderDetails { get; }
        protected abstract string ProviderID { get; }
        protected abstract Guid GuidVsPackageCmdSet { get; }

        /// <summary>
        /// Returns S_OK with ID 0, as the icon query below does.
        /// </summary>
        public int IdBmpSplash(out uint pIdBmp)
        {
            pIdBmp = 0;
            return 0;
        }

        public int IdIcoLogoForAboutbox(out uint pIdIco)
        {
            pIdIco = 0;
            return 0;
        }

        /// <summary>
        /// ProviderName is read on every call, so a derived override may compute it.
        /// </summary>
        public int OfficialName(out string pbstrName)
        {
            pbstrName = ProviderName;
            return 0;
        }

        public int ProductDetails(out string pbstrProductDetails)
        {
            pbstrProductDetails = ProviderDetails;
            return 0;
        }

        public int ProductID(out string pbstrPID)
        {
            pbstrPID = ProviderID;
            return 0;
        }
    }
    #endregion
}
