/*
 * Plugin entry point: its constructor registers one shared AutoCADRetriever instance as a document
 * retriever in the host's service registry.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.AutoCAD
{
	[Plugin]
	public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new AutoCADRetriever());
        }
    }
}
