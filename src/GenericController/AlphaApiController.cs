/*
 * Serves generic create, read, update, delete and filtered-list endpoints for any model type T,
 * and hands all storage to the TSqlContext that the base class prepares before each action runs.
 * Two protected flags decide how each call is scoped. With UseTokenSecurity, the caller's
 * tokenInfo goes to the store. Otherwise, reads can be limited to the request's LangId, and writes
 * stamp LangId onto the item. The base OnActionExecutionAsync must run first, because it fills in
 * tokenInfo, LangId and dbcontext.
 */
using Telvenor.Exceptions;
using Telvenor.Model.General;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
namespace Telvenor.Helper.GenericController
{
    public class AlphaApiController<T> : ApiController, IAlphaApiController<T> where T : IModelCoreBase
    {
        /// <summary>
        /// Defaults to true, so a subclass must turn it off to reach the non-token paths. Every
        /// action checks it before UseLangFilter.
        /// </summary>
        protected bool UseTokenSecurity = true;
        /// <summary>
        /// Only the read actions check this flag, and only when token security is off. Create and
        /// Update stamp LangId whenever token security is off, whatever this flag says.
        /// </summary>
        protected bool UseLangFilter = false;
        public AlphaApiController(DbContext dbcontext,INoSqlService noSqlService, IHostEnvironment? environment=null) : base(dbcontext, noSqlService, environment)
        {
        }

        public AlphaApiController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment? environment = null) : base(configuration, noSqlService, environment)
        {
        }

        /// <summary>
        /// Uses reflection to find a public LangId property on the item's runtime type and sets it
        /// to the request's LangId. That value is still -1 when the header was missing or not a
        /// number. Items without such a property pass through unchanged, and the same instance is
        /// returned.
        /// </summary>
        private T ControlHasLangId(T item)
        {
            var type = item.GetType();
            var hasLangId = type.GetProperty("LangId");
            if (hasLangId != null)
            {
                hasLangId.SetValue(item, LangId);
            }

            return item;
        }


        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> Create([FromBody] T item)
        {
            if (UseTokenSecurity)
            {
                // The id produced by the store is written back onto the item, so the response can
                // report it.
                var itemId = await dbcontext.AddAsync(item, tokenInfo);
                item.Id = itemId;
            }
            else
            {
                var newItem = ControlHasLangId(item);
                var itemId = await dbcontext.AddAsync(newItem);
                item.Id = itemId;
            }

            // Message is always empty, so callers only get the new id.
            return Ok(new ReturnVal
            {
                requestResult = new returnObject
                {
                    ID = item.Id,
                    Message = ""
                }
            });
        }


        /// <summary>
        /// Follows the same branching as Create: either a token-scoped update, or LangId is stamped
        /// and a plain update runs. The response echoes the Id taken from the request body.
        /// </summary>
        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> Update([FromBody] T item)
        {
            var itemId = 0L;
            if (UseTokenSecurity)
            {
                itemId = await dbcontext.UpdateAsync(item, tokenInfo);
            }
            else
            {
                var newItem = ControlHasLangId(item);
                itemId = await dbcontext.UpdateAsync(newItem);
            }
            return Ok(new ReturnVal
            {
                requestResult = new returnObject
                {
                    ID = item.Id,
                    Message = ""
                }
            });
        }


        /// <summary>
        /// Deletes by id, scoped by tokenInfo when token security is on. The response echoes the
        /// requested id.
        /// </summary>
        [ProducesResponseType(typeof(ReturnVal), 200)]
        [ProducesResponseType(typeof(ValidationErrorVal), 400)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> Delete(long id)
        {
            var itemId = 0L;
            if (UseTokenSecurity)
            {
                itemId = await dbcontext.DeleteAsync<T>(id, tokenInfo);
            }
            else
            {
                itemId = await dbcontext.DeleteAsync<T>(id);
            }

            return Ok(new ReturnVal
            {
                requestResult = new returnObject
                {
                    ID = id,
                    Message = ""
                }
            });
        }


        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> Get()
        {
            IEnumerable<T> q;
            if (UseTokenSecurity)
                q = await dbcontext.Listele<T>(tokenInfo);
            else if (UseLangFilter)
                q = await dbcontext.Listele<T>(new LangIdDto<long>(LangId));
            else
                q = await dbcontext.Listele<T>();

            // A null result from Listele gives an empty 200 response, not a 404.
            if (q is not null)
            {
                return Ok(q);
            }

            return Ok();
        }

        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        public virtual async Task<IActionResult> GetWithFilter([FromBody] GeneralFilter generalFilter)
        {
            var rr = new RReturn<T>();
            if (UseTokenSecurity)
            {
                // The count runs on a fresh GeneralFilter that copies only Filters and
                // GlobalFilter, so other members of the request filter do not reach it. Listele
                // receives the full filter.
                rr.TotalRecords = (int) await dbcontext.RowCountAsync<T>(new GeneralFilter
                {
                    Filters = generalFilter.Filters,
                    GlobalFilter = generalFilter.GlobalFilter
                }, tokenInfo);
                rr.Data = await dbcontext.Listele<T>(generalFilter, tokenInfo);
            }
            else if (UseLangFilter)
            {
                // Creates the filter dictionary if the body left it out, then overwrites any
                // LangId filter the client sent with an equality match on the header value. Both
                // the count and the list share this dictionary, so both apply the same language
                // limit.
                generalFilter.Filters ??= new();
                generalFilter.Filters["LangId"] =
                    new List<FilterObject>()
                    {
                        new FilterObject
                        {
                            MatchMode = "equal",
                            Operator = "and",
                            Value = LangId
                        }
                    };
                rr.TotalRecords = (int) await dbcontext.RowCountAsync<T>(new GeneralFilter
                {
                    Filters = generalFilter.Filters,
                    GlobalFilter = generalFilter.GlobalFilter
                });
                rr.Data = await dbcontext.Listele<T>(generalFilter);
            }
            else
            {
                rr.TotalRecords = (int) await dbcontext.RowCountAsync<T>(new GeneralFilter
                {
                    Filters = generalFilter.Filters,
                    GlobalFilter = generalFilter.GlobalFilter
                });
                rr.Data = await dbcontext.Listele<T>(generalFilter);
            }

            return Ok(rr);
        }

        [ProducesResponseType(typeof(HttpTelvenorHata), 409)]
        [ProducesResponseType(typeof(HttpTelvenorHata), 500)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public virtual async Task<IActionResult> GetById(long Id)
        {
            T q;
            // The two-argument IdDto passes LangId along with Id when the language filter is on.
            if (UseTokenSecurity)
                q = await dbcontext.FirstAsync<T>(new IdDto<long>(Id), tokenInfo);
            else if (UseLangFilter)
                q = await dbcontext.FirstAsync<T>(new IdDto<long, long>(Id, LangId));
            else
                q = await dbcontext.FirstAsync<T>(new IdDto<long>(Id));
            // A null from FirstAsync becomes a 404.
            if (q is not null)
            {
                return Ok(q);
            }

            return NotFound();
        }
    }
}
