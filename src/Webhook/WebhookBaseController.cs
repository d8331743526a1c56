/*
 * Base controller for webhook endpoints. It forwards its constructor dependencies to ApiController
 * and exposes a POST IslemYap action that dispatches on the request's Source.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.GenericController;
using Telvenor.Helper.Webhook;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Telvenor.Model.General;
using System.Linq.Expressions;

namespace Telvenor.Helper.Webhook;

public class WebhookBaseController : ApiController
{
    public WebhookBaseController() : base() { }
    public WebhookBaseController(IConfiguration configuration, IWebHostEnvironment environment)
        : base(configuration, environment) { }

    public WebhookBaseController(DbContext dbcontext, INoSqlService noSqlService, IHostEnvironment environment = null)
        : base(dbcontext, noSqlService, environment) { }

    public WebhookBaseController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment = null)
        : base(configuration, noSqlService, environment) { }

    /// <summary>
    /// The switch has only a default branch, so in this class every call throws with the Source in
    /// the message. Because the action is virtual, a derived controller can override it to handle
    /// specific sources.
    /// </summary>
    [HttpPost(template: "IslemYap")]
    public virtual Task<IActionResult> IslemYap(WebhookRequest model)
    {
        switch (model.Source)
        {
            default: throw new Exception(model.Source + " tanımalmasına uygun işlem yok");
        }
    }

}
