/*
 * Persists and removes transport job records through TransportJobsDAL. When
 * GeneralSettings.TraceInfo is on, it traces the start, the parameters, any error and the end.
 * Both helpers log and swallow exceptions raised inside their try blocks, so callers are not told
 * whether the write or delete happened.
 */
using System;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Utilities
{
    public class TransportHelpers
    {
        protected const string constLorvevexReplicationJob = "Lorvevex Replication Job";
        protected const string constLorvevexReplicationPackage = "Lorvevex Replication Package";

        public TransportHelpers()
        {
        }

        protected void UpdateTransportJobStatus(Lorvevex.Replicator.TransportJob TransportJob)
        {
            // A new Replicator is created on every call, even when TransportJob is null; it is
            // built outside the try block, so a failure here reaches the caller instead of being
            // logged.
            Lorvevex.Replicator.Replicator oRep = new Lorvevex.Replicator.Replicator();

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Transport", "Start - TransportHelpers::updateTransportJobStatus");
                if (TransportJob != null)
                    GeneralSettings.TraceExecution("Transport", "TransportHelpers::updateTransportJobStatus", "EngineName=" + TransportJob.EngineName, "TransportJob=" + TransportJob.DisplayName, string.Empty);
            }

            try
            {
                // A null job skips the database entirely but still writes the start and end trace
                // lines.
                if (TransportJob != null)
                {
                    // The using block disposes the DAL after the single update, also when the
                    // update throws.
                    using (Lorvevex.Replicator.Data.TransportJobsDAL oJobsDAL = new Lorvevex.Replicator.Data.TransportJobsDAL(oRep, oRep.ReplicatorConnection.ReplicatorConfigDatabase))
                    {
                        oJobsDAL.UpdateSingleTransportJob(TransportJob);
                    }
                }
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Transport", "TransportHelpers::updateTransportJobStatus", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty);
                }

                // Logged under the method name and then dropped, so the method returns normally
                // after a failed update.
                ReplicatorException.LogException(ex, "updateTransportJobStatus");
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Transport", "End - TransportHelpers::updateTransportJobStatus");
        }

        public static void DeleteTransportJobStatus(Lorvevex.Replicator.Replicator Replicator, string EngineName, Guid TransportJobId)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Transport", "Start - TransportHelpers::DeleteTransportJobStatus");
                GeneralSettings.TraceExecution("Transport", "TransportHelpers::DeleteTransportJobStatus", "EngineName=" + EngineName, "TransportJobId=" + TransportJobId.ToString(), string.Empty);
            }

            try
            {
                // Guid.Empty means there is no job to delete, so it is skipped without error.
                if (TransportJobId != Guid.Empty)
                {
                    // Uses the caller's Replicator for the connection; a null Replicator fails
                    // here inside the try and is only logged.
                    Lorvevex.Replicator.Data.TransportJobsDAL oJobsDAL = new Lorvevex.Replicator.Data.TransportJobsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    oJobsDAL.DeleteSingleTransportJob(TransportJobId);
                }
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Transport", "TransportHelpers::DeleteTransportJobStatus", "ERROR=" + ex.Message.ToString(), string.Empty, string.Empty);
                }

                ReplicatorException.LogException(ex, "DeleteTransportJobStatus");
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Transport", "End - TransportHelpers::DeleteTransportJobStatus");
        }
    }
}
