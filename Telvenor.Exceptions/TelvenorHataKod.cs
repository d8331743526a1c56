using System.Net;

namespace Telvenor.Exceptions;

/// <summary>
/// Base of the error code classes; each code is a const int carrying an [ExceptionInfo].
/// </summary>
public class TelvenorHataKod
{
}

[AttributeUsage(AttributeTargets.Field)]
public class ExceptionInfoAttribute : Attribute
{
    public ExceptionInfoAttribute(HttpStatusCode statusCode)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// The error body written to the client.
/// </summary>
public class HttpTelvenorHata
{
    public HttpStatusCode StatusCode { get; set; }
    public Guid ErrorGuid { get; set; }
    public string Message { get; set; }
    public int HataKod { get; set; }
}

public class TelvenorBaseException : Exception, IDisposable
{
    public TelvenorBaseException(HttpTelvenorHata httpTelvenorHata) : base(httpTelvenorHata.Message)
    {
        HttpTelvenorHata = httpTelvenorHata;
    }

    public HttpTelvenorHata HttpTelvenorHata { get; }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Takes its status from the [ExceptionInfo] of T's constant whose value is the code; the message
/// names that constant.
/// </summary>
public class TelvenorException<T> : TelvenorBaseException where T : TelvenorHataKod
{
    public TelvenorException(int hataKod) : base(HataBul(hataKod))
    {
    }

    private static HttpTelvenorHata HataBul(int hataKod)
    {
        var alan = typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy)
            .FirstOrDefault(f => f.IsLiteral && f.GetRawConstantValue() is int deger && deger == hataKod);
        var info = alan?.GetCustomAttributes(typeof(ExceptionInfoAttribute), false).OfType<ExceptionInfoAttribute>().FirstOrDefault();
        return new HttpTelvenorHata
        {
            StatusCode = info?.StatusCode ?? HttpStatusCode.InternalServerError,
            ErrorGuid = Guid.NewGuid(),
            Message = alan?.Name ?? $"{typeof(T).Name}:{hataKod}",
            HataKod = hataKod
        };
    }
}
