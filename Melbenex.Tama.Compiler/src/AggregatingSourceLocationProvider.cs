/*
 * Routes source-location queries to one provider per assembly, choosing it by the defining
 * assembly of the method behind an IL location or local definition. The constructor copies the
 * given entries, and a one-entry cache of the last method and its provider skips the dictionary
 * lookup when calls repeat for the same method. Locations that are already primary source
 * locations come back unchanged. Queries with no matching provider give null, or an empty name.
 * Dispose, or the finalizer, disposes each held provider that implements IDisposable.
 */
namespace Melbenex.Tama.Compiler {
    using System;
    using System.Collections.Generic;
    using FrontendModel;

    sealed class AggregatingSourceLocationProvider : ISourceLocationProvider, IDisposable
    {
        // Stores the last used providers for performance reasons.
        IMethodDefinition _lastUsedMethod;
        ISourceLocationProvider _lastUsedProvider;

        readonly Dictionary<IAssembly, ISourceLocationProvider>
            _providersByAssembly = new Dictionary<IAssembly, ISourceLocationProvider>();

        public AggregatingSourceLocationProvider(Dictionary<IAssembly, ISourceLocationProvider> providersByAssembly)
        {
            // Entries are copied, so later changes to the caller's dictionary do not reach this
            // instance.
            foreach (var kvp in providersByAssembly)
                _providersByAssembly.Add(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Returns a primary text source location if <paramref name="location"/>
        /// is of that type or can be resolved to one.
        /// </summary>
        /// <param name="location">An <see cref="ILocation"/>, resolvable if it is
        /// an <see cref="IILLocation"/>.</param>
        public IPrimarySourceLocation GetPrimarySourceLocationFor(ILocation location) {
            // An already resolved location needs no provider and is returned as is.
            IPrimarySourceLocation result = location as IPrimarySourceLocation;
            if (result != null)
                return result;

            return MapLocationToSourceLocation(location);
        }

        public IPrimarySourceLocation GetPrimarySourceLocationForDefinitionOf(ILocalDefinition localDefinition) {
            ISourceLocationProvider provider = GetProvider(localDefinition);
            if (provider == null)
                return null;

            return provider.GetPrimarySourceLocationForDefinitionOf(localDefinition);
        }

        public string GetSourceNameFor(ILocalDefinition localDefinition, out bool isCompilerGenerated) {
            ISourceLocationProvider provider = GetProvider(localDefinition);
            // Without a provider the name is empty rather than null, and the local is reported as
            // not compiler generated.
            if (provider == null) {
                isCompilerGenerated = false;
                return string.Empty;
            }

            return provider.GetSourceNameFor(localDefinition, out isCompilerGenerated);
        }

        public void Dispose() {
            Close();
            GC.SuppressFinalize(this);
        }

        // Is only called when someone forgets to call Dispose.
        ~AggregatingSourceLocationProvider() {
            Close();
        }

        void Close() {
            // Providers that do not implement IDisposable are skipped.
            foreach (ISourceLocationProvider provider in _providersByAssembly.Values) {
                (provider as IDisposable)?.Dispose();
            }
        }

        ISourceLocationProvider GetProvider(IMethodDefinition methodDefinition) {
            // On the first call the cached method is null, so the lookup below always runs then.
            if (methodDefinition.Equals(_lastUsedMethod))
                return _lastUsedProvider;

            // The provider is chosen by the assembly that defines the method's containing type,
            // not by the method itself.
            IAssembly assembly = methodDefinition.ResolvedMethod.ContainingTypeDefinition.DefiningAssembly;

            _providersByAssembly.TryGetValue(assembly, out var result);
            // TryGetValue leaves result null for an unknown assembly, and only hits are cached, so
            // a miss keeps the previous cached pair.
            if (result != null) {
                _lastUsedMethod = methodDefinition;
                _lastUsedProvider = result;
            }
            return result;
        }

        ISourceLocationProvider GetProvider(IILLocation ilLocation) {
            // A null IL location resolves to no provider instead of throwing.
            if (ilLocation == null)
                return null;

            return GetProvider(ilLocation.MethodDefinition);
        }

        ISourceLocationProvider GetProvider(ILocalDefinition localDefinition) {
            return GetProvider(localDefinition.MethodDefinition);
        }

        IPrimarySourceLocation MapLocationToSourceLocation(ILocation location) {
            // Only IL locations can be mapped, so any other kind of location gives null.
            if (!(location is IILLocation ilLocation))
                return null;

            ISourceLocationProvider provider = GetProvider(ilLocation);
            if (provider == null)
                return null;

            return provider.GetPrimarySourceLocationFor(location);
        }
    }
}
