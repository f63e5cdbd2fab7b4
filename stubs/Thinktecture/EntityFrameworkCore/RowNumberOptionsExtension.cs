// Stands in for Thinktecture.EntityFrameworkCore.Relational's options extension that registers its
// query translation services (here: RowNumber/OrderBy/ThenBy and AsSubQuery) with EF Core.
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Thinktecture.EntityFrameworkCore;

public sealed class RowNumberOptionsExtension : IDbContextOptionsExtension
{
    public DbContextOptionsExtensionInfo Info => new ExtensionInfo(this);

    public void ApplyServices(IServiceCollection services)
    {
        new EntityFrameworkRelationalServicesBuilder(services)
            .TryAdd<IMethodCallTranslatorPlugin, RowNumberTranslatorPlugin>();
        services.Replace(ServiceDescriptor.Scoped<IQueryTranslationPreprocessorFactory, SubQueryPreprocessorFactory>());
    }

    public void Validate(IDbContextOptions options)
    {
    }

    private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
    {
        public override bool IsDatabaseProvider => false;
        public override string LogFragment => "RowNumberSupport ";
        /// <summary>
        /// With no settings of its own, every instance hashes to 0, so all contexts that use it
        /// share one internal service provider.
        /// </summary>
        public override int GetServiceProviderHashCode() => 0;
        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;
        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) => debugInfo["RowNumberSupport"] = "1";
    }
}
