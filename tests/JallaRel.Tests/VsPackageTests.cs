/*
 * Sites a PgSqlDataProviderPackage on a bare ServiceContainer and checks that it hands out a
 * single PgSqlProviderObjectFactory, which the site also holds. It also checks that its
 * installed-product strings match its own non-public provider properties.
 */
using System;
using System.ComponentModel.Design;
using System.Reflection;
using JallaRel.PostgreSql.Vs;
using JallaRel.PostgreSql.Vs.DDEX;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace JallaRel.Tests
{
    public class VsPackageTests
    {
        [Fact]
        public void InitializeOffersOneFactoryAndAboutBoxShowsProvider()
        {
            var package = new PgSqlDataProviderPackage();
            var site = new ServiceContainer();
            package.SetSite(site);

            var factory = package.GetService(typeof(PgSqlProviderObjectFactory));
            Assert.IsType<PgSqlProviderObjectFactory>(factory);
            // Repeated requests return the same instance, and the site container yields that
            // instance too, so the factory lives in the site rather than being built per call.
            Assert.Same(factory, package.GetService(typeof(PgSqlProviderObjectFactory)));
            Assert.Same(factory, site.GetService(typeof(PgSqlProviderObjectFactory)));
            // A type the package does not offer comes back null.
            Assert.Null(package.GetService(typeof(Version)));

            var product = (IVsInstalledProduct)package;
            product.OfficialName(out string name);
            product.ProductDetails(out string details);
            product.ProductID(out string id);
            Assert.Equal(Provider(package, "ProviderName"), name);
            Assert.Equal(Provider(package, "ProviderDetails"), details);
            Assert.Equal(Provider(package, "ProviderID"), id);
        }

        /// <summary>
        /// Reads a non-public instance property by reflection, so the test compares against the
        /// package's own values rather than fixed strings.
        /// </summary>
        private static object Provider(PgSqlDataProviderPackage package, string property) =>
            typeof(PgSqlDataProviderPackage).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(package);
    }
}
