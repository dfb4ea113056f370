using System;
using System.Collections.Generic;
using System.Reflection;

namespace Facepunch.ActionGraphs;

/// <summary>
/// The results of adding a collection of types.
/// </summary>
public record AddAssemblyResult(
	bool AlreadyAdded,
	IReadOnlyDictionary<MemberInfo, Exception> Errors );
