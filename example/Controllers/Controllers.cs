/*
 * Binds the library's base controllers to the example's types, each routed under api/v1 plus its
 * class name without Controller, as in api/v1/Urun. UrunController overrides each CRUD action of
 * AlphaApiController<Urun> only to attach an HTTP verb and route, then calls the base. The options
 * and DbDiff controllers add nothing but constructor arguments, while WebhookController answers
 * one Source itself.
 */
using Example.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Telvenor.Helper;
using Telvenor.Helper.GenericController;
using Telvenor.Helper.Options;
using Telvenor.Helper.Webhook;
using Telvenor.Model.General;

namespace Example.Controllers;

[Authorize]
[Route("api/v1/[controller]")]
public class UrunController : AlphaApiController<Urun>
{
    public UrunController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment)
        : base(configuration, noSqlService, environment) { }

    [HttpPost] public override Task<IActionResult> Create([FromBody] Urun item) => base.Create(item);
    [HttpPut] public override Task<IActionResult> Update([FromBody] Urun item) => base.Update(item);
    /// <summary>
    /// Delete is the only action here with YetkiKontrol on top of the class-level [Authorize].
    /// </summary>
    [HttpDelete("{id}")][YetkiKontrol("8f0e2a52-5b1c-4c1e-9a51-0d6f3c2b7a10", "Silme")]
    public override Task<IActionResult> Delete(long id) => base.Delete(id);
    [HttpGet] public override Task<IActionResult> Get() => base.Get();
    [HttpGet("{Id}")] public override Task<IActionResult> GetById(long Id) => base.GetById(Id);
    [HttpPost("GetWithFilter")] public override Task<IActionResult> GetWithFilter([FromBody] GeneralFilter generalFilter) => base.GetWithFilter(generalFilter);
}

[Authorize]
[Route("api/v1/[controller]")]
public class OrnekOptionsController : OptionsBaseController<OrnekOptions>
{
    /// <summary>
    /// The base gets a new TokenInfo, so every id and flag in it holds its default.
    /// </summary>
    public OrnekOptionsController(IConfiguration configuration, INoSqlService noSqlService)
        : base(configuration, new TokenInfo(), noSqlService) { }
}

[Authorize]
[Route("api/v1/[controller]")]
public class DbDiffController : DbDiffBaseController
{
    public DbDiffController(IConfiguration configuration, INoSqlService noSqlService)
        : base(configuration, noSqlService) { }
}

/// <summary>
/// Unlike the three controllers above, this class sets no [Authorize] of its own.
/// </summary>
[Route("api/v1/[controller]")]
public class WebhookController : WebhookBaseController
{
    public WebhookController(OrnekDbContext dbContext, INoSqlService noSqlService, IHostEnvironment environment)
        : base(dbContext, noSqlService, environment) { }

    /// <summary>
    /// Source Ornek is answered here with 200 and { Source, Sonuc }. Any other value, null
    /// included, goes to the base.
    /// </summary>
    public override Task<IActionResult> IslemYap([FromBody] WebhookRequest model) => model.Source switch
    {
        "Ornek" => Task.FromResult<IActionResult>(Ok(new { model.Source, Sonuc = "İşlendi" })),
        _ => base.IslemYap(model)
    };
}
