// Stands in for Prism (Prism.Wpf 6): Prism.Modularity, modules and the catalogue the bootstrapper initialises.

using System;
using System.Collections.Generic;

namespace Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }

    public interface IModuleCatalog
    {
        /// <summary>
        /// This catalogue lists module types, whereas Prism's IModuleCatalog lists ModuleInfo
        /// entries.
        /// </summary>
        IEnumerable<Type> Modules { get; }

        IModuleCatalog AddModule(Type moduleType);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new List<Type>();

        public IEnumerable<Type> Modules => _modules.AsReadOnly();

        public IModuleCatalog AddModule(Type moduleType)
        {
            if (moduleType == null)
                throw new ArgumentNullException(nameof(moduleType));
            if (!typeof(IModule).IsAssignableFrom(moduleType))
                throw new ArgumentException($"{moduleType.FullName} does not implement IModule.", nameof(moduleType));
            if (!_modules.Contains(moduleType))
                _modules.Add(moduleType);
            return this;
        }
    }
}
