/*
 * Creates a live-sync producer connection by passing the given producer and the logger injected at
 * construction to LiveSyncProducer.Create.
 */
namespace ElraLor.LiveSync.Revit.LiveSync;

public class LiveSyncConnectionFactory : ILiveSyncConnectionFactory
{
    ILiveSyncLogger liveSyncLogger;

    public LiveSyncConnectionFactory(ILiveSyncLogger liveSyncLogger)
    {
        this.liveSyncLogger = liveSyncLogger;
    }

    public ILiveSyncProducer CreateConnection(IProducer producer)
    {
        return LiveSyncProducer.Create(producer, liveSyncLogger);
    }
}
