/*
 * Exception types raised when a graph fails to build or a bot reads an unbound input.
 */
using System;
using System.Collections.Generic;

namespace Dravario.Forky;

public sealed class GraphValidationException(IReadOnlyList<string> errors)
    : InvalidOperationException(string.Join(Environment.NewLine, errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}

public sealed class UnboundInputException(string message) : InvalidOperationException(message);
