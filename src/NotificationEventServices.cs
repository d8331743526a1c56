/*
 * Background worker that, while the host runs, takes queued notification requests from
 * NotificationEventCache and posts each as JSON to a configured endpoint. ExecuteAsync calls
 * EventGonder in a loop until cancellation; each pass sends while WaitingMessages is non-empty,
 * then pauses one second. Send errors are caught so the loop keeps running.
 */
using Telvenor.Data;
using Telvenor.Model.General;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Telvenor.Data.NotificationEventCache;

namespace Telvenor.Helper
{
    /// <summary>
    /// Bildirim mesaj servisleri
    /// </summary>
    public class NotificationEventServices : BackgroundService
    {
        private readonly IConfiguration _configuration;
        public NotificationEventServices(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each pass ends with a one-second delay, so this loop does not spin when the
                // queue is empty.
                await EventGonder(stoppingToken);
            }
        }

        /// <summary>
        /// Bildirim gonder
        /// </summary>
        /// <returns></returns>
        public async Task EventGonder(CancellationToken stoppingToken)
        {
            while (NotificationEventCache.WaitingMessages.Count > 0)
            {
                var payload = NotificationEventCache.GetNextNotificationRequest();
                // Null results are skipped rather than sent.
                if (payload != null)
                    await SendNotificationCollect(payload);
            }
            // Cancelling stoppingToken makes this delay throw, which ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
        #region Notification
        /// <summary>
        /// Geridönüşümden gelen bildirimleri sunucu üzerinden gönderilir
        /// </summary>
        /// <param name="model">Gönderilecek içerik</param>
        protected async Task SendNotificationCollect(NotificationRequest model)
        {
            try
            {
                using var client = new HttpClient();
                var Url = "http://" + _configuration["Telvenor.Data:NotificationUrl"] + "/api/v1/Collect/Collect/Collect";
                // The response status is not read, and any exception lands in the empty catch, so
                // one failed post does not stop the worker.
                await client.PostAsync(Url, new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json"));
            }
            catch (Exception)
            {

            }
        }
        #endregion
    }
}
