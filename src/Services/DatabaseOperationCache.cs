/*
 * Holds a process-wide queue of pending database operations. Callers enqueue DatabaseMessage items
 * and DatabaseOperationServices drains them in the background.
 */
using Telvenor.Model.General;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;

namespace Telvenor.Helper.Services;

public class DatabaseMessage
{
    /// <summary>
    /// Chooses which path the background service runs: insert, update, delete, or the raw
    /// TSqlCommand.
    /// </summary>
    public DatabaseMessageType Islem { get; set; }
    public string TSqlCommand { get; set; }
    public ModelBase ObjectEntity { get; set; }
}

public static class DataBaseOperationCache
{
    /// <summary>
    /// Bounded at 5,000,000 items; once the queue is full, Add blocks the caller until an item is
    /// taken.
    /// </summary>
    public static BlockingCollection<DatabaseMessage> WaitingMessages { get; set; } = new BlockingCollection<DatabaseMessage>(5000000);

    public static void AddCache(DatabaseMessage message)
    {
        WaitingMessages.Add(message);
    }

    public static DatabaseMessage GetNextDatabaseMessage()
    {
        // TryTake returns at once and leaves ret null when the queue is empty.
        WaitingMessages.TryTake(out DatabaseMessage ret);
        return ret;
    }
}
