/*
 * Wraps the rest of the request pipeline so that an exception escaping later middleware becomes a
 * 500 JSON reply, as long as no response bytes have gone out and the client did not cancel.
 * UseHostErrorResponses registers the wrapper, WriteErrorAsync logs the failure under a fresh id
 * and writes the body, and IsAbortedRequest filters out client cancellations. It must be
 * registered before the middleware whose errors it should catch.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DravaZo;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Middleware helpers that translate unhandled ASP.NET Core exceptions into
    /// stable JSON, avoiding the server exception page that discloses paths,
    /// stack traces, and request content to browser clients.
    /// </summary>
    public static class HostErrorResponseApplicationBuilderExtensions
    {
        internal const string EnvelopeMessage = "An error has occurred.";

        /// <summary>
        /// Adds consistent API error responses for unhandled exceptions.
        /// </summary>
        /// <param name="app">The application builder.</param>
        /// <returns>The application builder for chaining.</returns>
        public static IApplicationBuilder UseHostErrorResponses(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                // The filter decides before unwinding; once headers are sent the status cannot
                // change, so those exceptions propagate unchanged.
                try
                {
                    await next().ConfigureAwait(false);
                }
                catch (Exception error) when (!context.Response.HasStarted && !IsAbortedRequest(context, error))
                {
                    await WriteErrorAsync(context, error).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and the first 12 become the id, for
        /// example "3f2a9c0d1b4e".
        /// </summary>
        internal static async Task WriteErrorAsync(HttpContext context, Exception error)
        {
            // Log the exception server-side only. The generated ID lets
            // operators find the corresponding log entry without exposing
            // filesystem paths or stack traces to the client.
            string errorId = Guid.NewGuid().ToString("N").Substring(0, 12);
            try
            {
                Log.Instance.Error("Unhandled request error " + errorId + " on " +
                    context.Request.Method + ": " + error.GetType().FullName +
                    Environment.NewLine + error.StackTrace);
            }
            catch
            {
                // Logging must never block the response write.
            }

            // Clear discards headers and buffered body left by the failed handler; it is only
            // reached while the response has not started, as the filter requires.
            context.Response.Clear();
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.ContentType = "application/json; charset=utf-8";

            // A null exception message is sent as an empty string, so the errorMessage field is
            // always present.
            string content = JsonConvert.SerializeObject(new
            {
                message = EnvelopeMessage,
                errorMessage = error.Message ?? string.Empty,
                errorType = error.GetType().Name,
                errorId = errorId
            });

            await context.Response.WriteAsync(content).ConfigureAwait(false);
        }

        /// <summary>
        /// Both conditions must hold: a cancellation exception while the client is still connected
        /// is treated as a server error.
        /// </summary>
        private static bool IsAbortedRequest(HttpContext context, Exception error)
        {
            // A canceled client should not receive a second response or be
            // counted as an internal server error in access logs. OCE from
            // application-owned timeouts still flows through this response.
            return error is System.OperationCanceledException &&
                context.RequestAborted.IsCancellationRequested;
        }
    }
}
