/*
 * Models a validation error response with a type, title, status code, trace id and a dynamically
 * typed errors payload.
 */
namespace Telvenor.Helper;

public class ValidationErrorVal
{
    public string Type { get; set; }

    public string Title { get; set; }

    public int Status { get; set; }

    public string TraceId { get; set; }

    public dynamic errors { get; set; }

}
