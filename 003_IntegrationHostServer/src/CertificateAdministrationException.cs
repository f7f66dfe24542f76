/*
 * Declares one internal, sealed exception type whose only content is a message supplied by the
 * caller.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using System.Security.Cryptography;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace IntegrationHost.Server;

/// <summary>
/// The primary constructor passes the message straight to Exception and keeps no inner exception,
/// so Message is its only payload.
/// </summary>
internal sealed class CertificateAdministrationException(string message) : Exception(message);
