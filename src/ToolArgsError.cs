/*
 * Declares an exception type that adds no members to Exception.
 */
using System;

/// <summary>
/// Only the implicit parameterless constructor exists, so no message can be passed.
/// </summary>
class ToolArgsError : Exception {}
