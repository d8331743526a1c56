/*
 * Defines the 3000–3015 error codes that the helper layer raises through
 * TelvenorException<HelperHataKods>, each tagged with an ExceptionInfo attribute recording the
 * HTTP status that goes with it. NoSqlService raises MongoBaglantiSaglanamadi when the MongoDB
 * client or a collection cannot be obtained. YetkiRequirementFilter raises the permission codes
 * when a user lacks the right for an action.
 */
using Telvenor.Exceptions;
using System.Net;

namespace Telvenor.Helper;

public class HelperHataKods : TelvenorHataKod
{
    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int ListeIcerigiUygunsuz = 3000;

    [ExceptionInfo(HttpStatusCode.NotFound)]
    public const int ParameterNotFound = 3001;

    [ExceptionInfo(HttpStatusCode.NotFound)]
    public const int ParameterInfoNotFound = 3002;

    [ExceptionInfo(HttpStatusCode.Conflict)]
    public const int TypeConflict = 3003;

    [ExceptionInfo(HttpStatusCode.InternalServerError)]
    public const int CacheNotReady = 3004;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int FarklıModullerdenSecim = 3005;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int UseGraylogHostParameter = 3006;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int TableAttributeYok = 3007;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int NoSqlUzerindeDBInfoBilgisi = 3008;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int MongoBaglantiSaglanamadi = 3009;

    [ExceptionInfo(HttpStatusCode.Unauthorized)]
    public const int Unauthorized = 3010;

    /// <summary>
    /// EklemeYetkinizYok through OkumaYetkinizYok (3011–3014) match the four AuthType strings that
    /// YetkiRequirementFilter checks. EklemeYetkinizYok is also the code it returns when no menu or
    /// permission row is found.
    /// </summary>
    [ExceptionInfo(HttpStatusCode.Unauthorized)]
    public const int EklemeYetkinizYok = 3011;

    [ExceptionInfo(HttpStatusCode.Unauthorized)]
    public const int SilmeYetkinizYok = 3012;

    [ExceptionInfo(HttpStatusCode.Unauthorized)]
    public const int DegistirmeYetkinizYok = 3013;

    [ExceptionInfo(HttpStatusCode.Unauthorized)]
    public const int OkumaYetkinizYok = 3014;

    [ExceptionInfo(HttpStatusCode.NotAcceptable)]
    public const int ValueParamTypeFarkli = 3015;

}
