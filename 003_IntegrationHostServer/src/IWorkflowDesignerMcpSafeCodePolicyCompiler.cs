/*
 * Declares a single compile step that turns a source string into a compilation result and accepts
 * an optional cancellation token for the work.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using IntegrationHost.Types;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpSafeCodePolicyCompiler
{
  WorkflowDesignerMcpSafeCodeCompilation Compile(string source, CancellationToken cancellationToken = default);
}
