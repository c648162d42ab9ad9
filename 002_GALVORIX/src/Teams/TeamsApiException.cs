using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALVORIX.Services;
using BravelyAccount;

namespace GALVORIX.Teams;

/// <summary>Raised for teams problems the interface should say out loud.</summary>
public sealed class TeamsApiException(string message, int statusCode = 0, string? code = null, string? serverError = null)
    : Exception(message)
{
    /// <summary>
    /// This stays 0 when the exception is built without a status.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    /// <summary>
    /// A null code leaves every code-based flag false.
    /// </summary>
    public string? Code { get; } = code;
    /// <summary>The server's own words, for the logs.</summary>
    public string? ServerError { get; } = serverError;
    /// <summary>The team no longer serves its library.</summary>
    public bool IsReadOnlyWindow => Code == "team_not_serving";
    /// <summary>The team library has no room left.</summary>
    public bool IsLibraryFull => Code == "library_full";
    /// <summary>
    /// Only 401 counts here. Other statuses, 403 included, do not.
    /// </summary>
    public bool IsNotSignedIn => StatusCode == 401;
}
