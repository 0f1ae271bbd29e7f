using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// The server returned a well-formed, non-success response, and it said what is wrong.
/// Distinct from a dropped connection. Carrying the code out is what lets
/// <see cref="SessionPolicy"/> tell a revoked session from an outage.
/// </summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    /// <summary>
    /// Null when the server sent no typed code. SessionPolicy then never reads the failure as a
    /// revocation.
    /// </summary>
    public string? Code { get; }
    public ApiException(int status, string? code, string message) : base(message)
    { Status = status; Code = code; }
}
