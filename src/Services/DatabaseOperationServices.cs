/*
 * Runs as a hosted background loop that drains the static DataBaseOperationCache queue and applies
 * each message through a TSqlContext, then pauses for one second before checking again. The
 * message type selects insert, update, delete, or executing the message's raw command with the
 * entity as its parameter object. The context is built from the MSSQLConnection connection string.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvenor.Data;
using Telvenor.Model.General;

namespace Telvenor.Helper.Services;


public class DatabaseOperationServices : BackgroundService
{
    public IConfiguration configuration { get; }
    /// <summary>
    /// Created once and reused for every message, so messages are applied one after another in
    /// queue order.
    /// </summary>
    private readonly TSqlContext tsqlContext;

    public DatabaseOperationServices(IConfiguration configuration)
        : this(configuration.GetConnectionString("MSSQLConnection"))
    {

    }

    public DatabaseOperationServices(string ConnectionString)
    {
        tsqlContext = new TSqlContext(ConnectionString);
    }

    /// <summary>
    /// Each pass empties the queue and then waits. If cancellation is requested during the delay,
    /// Task.Delay throws TaskCanceledException, which ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await DatabaseIslemiYap(stoppingToken);
        }
    }

    public async Task DatabaseIslemiYap(CancellationToken stoppingToken)
    {
        // Count is checked before each take, and a null result from the take is skipped.
        while (DataBaseOperationCache.WaitingMessages.Count > 0)
        {
            var message = DataBaseOperationCache.GetNextDatabaseMessage();
            // A failing message is written out and the queue goes on with the next one.
            if (message != null)
            {
                try
                {
                    if (message.Islem == DatabaseMessageType.Insert)
                    {
                        // The generated key is written back onto the queued entity, so any caller
                        // still holding that same object sees the new Id.
                        var id = await tsqlContext.AddAsync(message.ObjectEntity, false);
                        message.ObjectEntity.Id = id;
                    }
                    else if (message.Islem == DatabaseMessageType.Update)
                    {
                        await tsqlContext.UpdateAsync(message.ObjectEntity);
                    }
                    else if (message.Islem == DatabaseMessageType.Delete)
                    {
                        await tsqlContext.RemoveAsync(message.ObjectEntity);
                    }
                    else if (message.Islem == DatabaseMessageType.TSql)
                    {
                        await tsqlContext.ExecuteAsync(message.TSqlCommand, message.ObjectEntity);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{message.Islem} işlemi yapılamadı: {ex.Message}");
                }
            }
        }
        // The delay comes after the drain, so a non-empty queue is processed immediately and an
        // empty one is polled once per second.
        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
    }

}
