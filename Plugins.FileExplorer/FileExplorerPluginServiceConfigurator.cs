using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Api;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Adds the file-manager document retriever to the tracker's service container.
    /// </summary>
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singleton lifetime means one FileExplorerRetriever instance serves every
            // IDocumentRetreiver resolution for the container's life.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
