/*
 * Declares a generic controller contract over T: create and update from the request body, delete
 * and fetch by a long id, list everything, and filter through a GeneralFilter body.
 */
using Microsoft.AspNetCore.Mvc;
using Telvenor.Model.General;

namespace Telvenor.Helper.GenericController
{
    public interface IAlphaApiController<T>
    {
        Task<IActionResult> Create([FromBody] T item);
        Task<IActionResult> Update([FromBody] T item);
        Task<IActionResult> Delete(long id);
        Task<IActionResult> Get();
        Task<IActionResult> GetById(long Id);
        Task<IActionResult> GetWithFilter([FromBody] GeneralFilter generalFilter);
    }
}
