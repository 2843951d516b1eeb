using System;

/// <summary>
/// A value as it stands in a slot of the evaluation stack. The integer conversions are unchecked
/// casts of ToInt64, so an Int32Value of -1 gives 0xFFFFFFFF from ToUInt32.
/// </summary>
public abstract class AccessorBase : IOperand
{
	public AccessorBase ToAccessor() => this;

	public abstract TypeCode GetTypeCode();

	public int ToInt32() => unchecked((int)this.ToInt64());

	public uint ToUInt32() => unchecked((uint)this.ToInt64());

	public abstract long ToInt64();

	public ulong ToUInt64() => unchecked((ulong)this.ToInt64());

	public float ToSingle() => (float)this.ToDouble();

	public abstract double ToDouble();

	public IOperand Dereference() => this;
}
