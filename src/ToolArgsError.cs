#pragma warning disable 414
using System;
using System.Runtime.CompilerServices;

using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>
/// Carries no members; only the type itself distinguishes bad arguments.
/// </summary>
class ToolArgsError : System.Exception {};
