/*
 * Sets up a Visual Studio package that offers a provider object factory as a service and hands
 * fixed provider identity values to its base data package. Initialize registers the factory
 * service, fetches the DTE automation object, wraps it in an add-in helper and only then runs the
 * base initialization. The AddinHelper property rebuilds that helper on demand when it holds no
 * application.
 */
#pragma warning disable
namespace JallaRel.PostgreSql.Vs
{
    using System;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System.Runtime.InteropServices;
    using JallaRel.PostgreSql.Addin;
    using JallaRel.PostgreSql.Vs.DDEX;

    #region PgSqlDataProviderPackage

    [ProvideMenuResource(1000, 1)]
    [ProvideLoadKey("Standard", "3.20", "PostgreSQLDirect .NET", "Devart Software Development", 1006)]
    [ProvideService(typeof(PgSqlProviderObjectFactory), ServiceName = "PostgreSQLDirect .NET Provider Object Factory")]
    [Guid("1247EEE5-87CB-42f7-B5F0-B397168892AB")]
    [ComVisible(true)]
    [PackageRegistrationAttribute(UseManagedResourcesOnly = true)]
    [DefaultRegistryRoot("Microsoft\\VisualStudio\\8.0")]
    internal class PgSqlDataProviderPackage : JallaRel.Common.Vs.BaseDataPackage
    {
        public PgSqlDataProviderPackage()
        { }

        /// <summary>
        /// The callback defers creating the factory until the service is first requested, and the
        /// true argument promotes the service to the parent container.
        /// </summary>
        protected override void Initialize()
        {
            ((System.ComponentModel.Design.IServiceContainer)this).AddService(typeof(PgSqlProviderObjectFactory), new System.ComponentModel.Design.ServiceCreatorCallback(OnCreateService), true);

            dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
            _addinHelper = new PgSqlDataProviderPackageHelper(dte);

            base.Initialize();
        }

        /// <summary>
        /// Only the factory type yields an object, a new one per call; any other requested type
        /// gets null.
        /// </summary>
        private object OnCreateService(System.ComponentModel.Design.IServiceContainer container, Type serviceType)
        {
            if (serviceType == typeof(PgSqlProviderObjectFactory))
                return new PgSqlProviderObjectFactory();
            return null;
        }

        protected override JallaRel.Common.Addin.BaseAddinHelper AddinHelper
        {
            get
            {
                // If the helper was built without an application, DTE is fetched again and the
                // helper replaced, so each later read retries until one holds an application.
                if (_addinHelper.Application == null)
                {
                    dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
                    _addinHelper = new PgSqlDataProviderPackageHelper(dte);
                }
                return _addinHelper;
            }
        }

        /// <summary>
        /// These overrides give the base package fixed provider identity strings.
        /// </summary>
        protected override string ProviderName
        {
            get { return "Devart PostgreSQLDirect .NET"; }
        }

        protected override string ProviderDetails
        {
            get { return "Devart PostgreSQLDirect .NET\r\nCopyright 2002 - 2008 Devart. All rights reserved.\r\nWeb: www.vendor.example/pgsqlnet\r\nSupport: pgsqlnet@vendor.example"; }
        }

        protected override string ProviderID
        {
            get { return "3.75.33.0"; }
        }

        /// <summary>
        /// A new Guid is parsed from the string on every read.
        /// </summary>
        protected override Guid GuidVsPackageCmdSet
        {
            get { return new Guid("E500E179-FB08-4B1E-B946-A0729D3624B4"); }
        }
    }
    #endregion
}
