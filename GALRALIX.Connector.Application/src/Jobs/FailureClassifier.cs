/*
 * Maps an exception to a permanent or transient failure kind, treating cancellations, network
 * errors with no status, 429 and 5xx responses as retryable.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GALRALIX.Connector.Application.Errors;
namespace GALRALIX.Connector.Application.Jobs;

/// <summary>Classifica falhas remotas sem apagar trabalhos por indisponibilidade temporária.</summary>
public static class FailureClassifier
{
	/// <summary>
	/// Arm order matters: the null-status arm must come before the arm that reads StatusCode.Value,
	/// and any unlisted exception type falls through to Permanent.
	/// </summary>
	public static FailureKind Classify(Exception ex)=>ex switch
	{
		PermanentSyncException=>FailureKind.Permanent,
		TaskCanceledException=>FailureKind.Transient,
		HttpRequestException h when h.StatusCode is null=>FailureKind.Transient,
		HttpRequestException h when !IsTransientStatus(h.StatusCode.Value)=>FailureKind.Permanent,
		HttpRequestException=>FailureKind.Transient,
		RemoteApiException r when !IsTransientStatus(r.StatusCode)=>FailureKind.Permanent,
		RemoteApiException=>FailureKind.Transient,
		_=>FailureKind.Permanent
	};
	private static bool IsTransientStatus(HttpStatusCode code)=>code==HttpStatusCode.TooManyRequests||(int)code is >=500 and <=599;
}
