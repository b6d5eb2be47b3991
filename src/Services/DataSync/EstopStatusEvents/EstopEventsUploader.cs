/*
 * Uploads E-stop events one by one with PUT requests, optionally inside a DAO transaction. After
 * each PUT it copies the cloud's DateSynced onto the event and saves the event. Progress is
 * reported under a single machine-wide upload key. Any failure records a Failed status and
 * rethrows, so the returned task either yields true or faults.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.EstopStatusEvents.CloudService;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.EstopStatusEvents
{
    public class EstopEventsUploader
    {
        private EstopEventService SyncService { get; }

        public EstopEventsUploader(EstopEventService syncService)
        {
            SyncService = syncService;
        }

        public Task<bool> Upload(IDaoFactory factory, IReadOnlyList<EstopStatusEvent> events, bool runInTransaction = true)
        {
            var dao = factory.Get<EstopStatusEventDao>();

            if (!runInTransaction)
            {
                return InternalUpload(dao, events);
            }

            var task = dao.RunInTransactionAsync(() => InternalUpload(dao, events));

            return task;
        }

        private async Task<bool> InternalUpload(EstopStatusEventDao dao, IReadOnlyList<EstopStatusEvent> events)
        {

            // An empty list is rejected rather than treated as nothing to do. Because
            // InternalUpload is async, the ArgumentException surfaces when the returned task is
            // awaited, not when Upload is called.
            if (events.Count <= 0)
            {
                throw new ArgumentException("Tried sending empty list of estop status events!", nameof(events));
            }

            var phaseKey = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.EstopEvent, "MachineWide");
            
            try
            {
                // This 0/1 status is replaced at once by 0/total below.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 1));

                int numSynced = 0;
                int totalEvents = events.Count;
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(numSynced, totalEvents));

                foreach (var estopEvent in events)
                {
                    // Requests run sequentially. If any PUT throws, the loop stops; events handled
                    // before it are already saved with their new DateSynced. Whether those saves
                    // persist depends on the enclosing transaction.
                    var response = await SyncService.PutEstopEvent(estopEvent).ExecuteAsync();

                    // Updates local dateSynced with the one given by the cloud
                    estopEvent.DateSynced = response.Item.DateSynced;
                    dao.SaveOrUpdate(estopEvent);

                    ++numSynced;
                    // For three events, progress moves 1/3, 2/3, 3/3.
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(numSynced, totalEvents));
                }
                
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
            }
            catch (Exception e)
            {
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(e));
                // Rethrowing keeps the original stack, and callers still see the failure after it
                // has been logged.
                throw;
            }

            return true;
        }
    }
}
