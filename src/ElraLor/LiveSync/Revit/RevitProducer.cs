/*
 * Lets LiveSync read and write user data kept in a Revit document's data storage. All document
 * access runs through the API dispatcher, which queues the work for Revit's API context.
 * ExecuteDataChanges writes incoming changes, filling in each key's previous value from what is
 * stored. RegisterForDataChanges first sends the whole current data set to the callback, then
 * forwards later untracked changes until its token is canceled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElraLor.LiveSync.Revit.Threading;
using Autodesk.Revit.DB;
using RevitDataStorage = Autodesk.Revit.DB.ExtensibleStorage.DataStorage;

namespace ElraLor.LiveSync.Revit
{
    public class RevitProducer : IProducer
    {
        private readonly Threading.IApiDispatcher apiDispatcher;
        private readonly Data.IDataStorageProvider dataStorageProvider;
        private readonly Document document;

        public RevitProducer(Threading.IApiDispatcher apiDispatcher, Data.IDataStorageProvider dataStorageProvider, Document document)
        {
            this.apiDispatcher = apiDispatcher;
            this.dataStorageProvider = dataStorageProvider;
            this.document = document;
        }

        /// <summary>
        /// Both methods throw ObjectDisposedException once the document is no longer valid; the
        /// dispatcher then faults the returned task with it.
        /// </summary>
        public async Task ExecuteDataChanges(UserDataChange[] changes, Guid? trackingId, CancellationToken cancellationToken)
        {
            var fakeTrackingId = Guid.Empty;
            await apiDispatcher.InvokeAsync(() => {
                if (!document.IsValidObject)
                {
                    throw new ObjectDisposedException("document is closed");
                }
                // The stored data is read so each change can carry the value it replaces. For
                // example, with {a: 1} stored, an incoming change a→2 is written as a with
                // NewValue 2 and PreviousValue 1. A key that isn't stored gets the default value
                // from TryGetValue.
                var oldData = dataStorageProvider.ReadAllData(document);
                var fullChanges = changes
                    .Select(x => {
                        oldData.TryGetValue(x.Key, out var oldValue);
                        return new UserDataChange {
                            Key = x.Key,
                            NewValue = x.NewValue,
                            PreviousValue = oldValue
                        };
                    })
                    .ToArray();
                dataStorageProvider.WriteData(document, fullChanges, fakeTrackingId);
                // Asks WPF to re-evaluate command CanExecute states after the data has changed.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            },  cancellationToken);
        }

        /// <summary>
        /// The returned task completes only through cancellation or failure: the semaphore starts
        /// at zero and is never released here, so the WaitAsync call below ends only by throwing
        /// when cancellationToken is canceled.
        /// </summary>
        public async Task RegisterForDataChanges(OnChangeCallBack onChange, CancellationToken cancellationToken)
        {
            try
            {
                var waitForCancel = new SemaphoreSlim(0);
                await apiDispatcher.InvokeAsync(() => {
                    if (!document.IsValidObject)
                    {
                        throw new ObjectDisposedException("document is closed");
                    }
                    // Subscribing before the snapshot is read keeps a change written between the
                    // two steps from being missed.
                    dataStorageProvider.DataChanged += DataChanged;
                    var data = dataStorageProvider.ReadAllData(document);
                    // The first event lists every stored key with NewValue only and no
                    // PreviousValue.
                    onChange(new UserDataChangeEvent {
                        Changes = data.Select(x => new UserDataChange {
                                Key = x.Key,
                                NewValue = x.Value,
                            })
                            .ToArray(),
                    });
                }, cancellationToken);
                await waitForCancel.WaitAsync(cancellationToken);
            }
            finally
            {
                // Uses CancellationToken.None because cancellation is usually why this block runs,
                // and the already-canceled token would stop the unsubscribe from being queued.
                await apiDispatcher.InvokeAsync(() => {
                    dataStorageProvider.DataChanged -= DataChanged;
                }, CancellationToken.None);
            }

            // Ignores events for other or closed documents, and any change event that carries a
            // tracking id, so only untracked changes to this document reach onChange.
            void DataChanged(object? sender, Data.DataChangedEventArgs e)
            {
                if (!document.IsValidObject || !Equals(e.Document, document))
                {
                    return;
                }
                if (e.TrackingId != null) return;
                onChange(new UserDataChangeEvent {
                    Changes = e.Changes,
                });
            }
        }
    }
}
