namespace Telvenor.Helper;

public class ReturnVal
{
    public long Id { get; set; }
}
