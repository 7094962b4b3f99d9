/*
 * Wraps a failed WooCommerce HTTP response as a RemoteApiException, putting the numeric status
 * code and the endpoint into the message.
 */
using GALRALIX.Connector.Application.Errors;
using System.Net;

namespace GALRALIX.Connector.Infrastructure.WooCommerce;

public sealed class WooCommerceHttpException(HttpStatusCode statusCode, string endpoint, string remoteCode, string message)
    : RemoteApiException(statusCode, endpoint, remoteCode, $"WooCommerce respondeu {(int)statusCode} no endpoint '{endpoint}': {message}");
