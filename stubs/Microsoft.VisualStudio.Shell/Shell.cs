// Stand-in for the Visual Studio shell, which these machines lack (its real package needs WPF and
// cannot be sited under Mono): only the members JallaRel's package uses.
namespace Microsoft.VisualStudio.Shell
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Design;

    /// <summary>
    /// Package base: keeps its own services, asks its site for the rest.
    /// </summary>
    public abstract class Package : IServiceContainer
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private IServiceProvider site;

        /// <summary>
        /// Called by the host, as Visual Studio does: stores the site, then initializes.
        /// </summary>
        public void SetSite(IServiceProvider site)
        {
            this.site = site;
            Initialize();
        }

        protected virtual void Initialize()
        { }

        public object GetService(Type serviceType)
        {
            if (!services.TryGetValue(serviceType, out object service))
                return site?.GetService(serviceType);
            if (service is ServiceCreatorCallback callback)
                services[serviceType] = service = callback(this, serviceType);
            return service;
        }

        private void Add(Type serviceType, object service, bool promote)
        {
            services[serviceType] = service;
            if (promote && site?.GetService(typeof(IServiceContainer)) is IServiceContainer parent)
                parent.AddService(serviceType, (c, t) => GetService(t), true);
        }

        void IServiceContainer.AddService(Type serviceType, object service) => Add(serviceType, service, false);
        void IServiceContainer.AddService(Type serviceType, object service, bool promote) => Add(serviceType, service, promote);
        void IServiceContainer.AddService(Type serviceType, ServiceCreatorCallback callback) => Add(serviceType, callback, false);
        void IServiceContainer.AddService(Type serviceType, ServiceCreatorCallback callback, bool promote) => Add(serviceType, callback, promote);
        void IServiceContainer.RemoveService(Type serviceType) => services.Remove(serviceType);
        /// <summary>
        /// The promote flag is ignored here, so a promoted service stays in the site's container,
        /// unlike Visual Studio's Package, which also removes it there.
        /// </summary>
        void IServiceContainer.RemoveService(Type serviceType, bool promote) => services.Remove(serviceType);
    }

    /// <summary>
    /// These attributes drop their constructor arguments and keep nothing, unlike the Visual Studio
    /// SDK's registration attributes, which hold them to write the package's registration.
    /// </summary>
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(int resourceID, int version) { }
    }

    public sealed class ProvideLoadKeyAttribute : Attribute
    {
        public ProvideLoadKeyAttribute(string minimumEdition, string productVersion, string productName, string companyName, int resourceId) { }
    }

    public sealed class ProvideServiceAttribute : Attribute
    {
        public ProvideServiceAttribute(Type serviceType) { }
        public string ServiceName { get; set; }
    }

    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    public sealed class DefaultRegistryRootAttribute : Attribute
    {
        public DefaultRegistryRootAttribute(string root) { }
    }
}
