/*
 * Defines a result made of an Id and a nested returnObject that carries an ID and a message.
 */
namespace Telvenor.Helper;

public class ReturnVal
{
    public long Id { get; set; }

    public returnObject requestResult { get; set; }
}

public class returnObject
{
    public long ID { get; set; }

    public string Message { get; set; }
}
