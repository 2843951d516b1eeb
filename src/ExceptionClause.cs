using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// A protected region from offset primary up to, not including, secondary, with the handlers
/// attached to it.
/// </summary>
public class ExceptionClause
{
	readonly int primary;
	readonly int secondary;
	readonly List<(byte kind, int handlerOffset, int handlerArgument)> handlers = new List<(byte, int, int)>();

	public ExceptionClause(int primary, int secondary)
	{
		this.primary = primary;
		this.secondary = secondary;
	}

	public int GetPrimary() => this.primary;

	public int GetSecondary() => this.secondary;

	/// <summary>
	/// Inner regions rank first: the later start first and, at the same start, the earlier end first.
	/// </summary>
	public int CompareSlots(ExceptionClause other) => this.primary != other.primary
		? other.primary.CompareTo(this.primary)
		: this.secondary.CompareTo(other.secondary);

	public void Add(byte kind, int handlerOffset, int handlerArgument) => this.handlers.Add((kind, handlerOffset, handlerArgument));

	/// <summary>
	/// The offset of the first handler that takes an exception thrown at offset, or -1. Only kind 0
	/// is dispatched: a catch of the type whose metadata token is the handler's argument.
	/// </summary>
	public int FindHandler(int offset, Exception exception, Module module)
	{
		if (offset < this.primary || offset >= this.secondary)
		{
			return -1;
		}
		foreach (var handler in this.handlers)
		{
			if ((ExceptionHandlingClauseOptions)handler.kind == ExceptionHandlingClauseOptions.Clause && module.ResolveType(handler.handlerArgument).IsInstanceOfType(exception))
			{
				return handler.handlerOffset;
			}
		}
		return -1;
	}
}
