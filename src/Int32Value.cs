using System;

public class Int32Value : AccessorBase
{
	readonly int value;

	public Int32Value(int value)
	{
		this.value = value;
	}

	public override TypeCode GetTypeCode() => TypeCode.Int32;

	/// <summary>
	/// Widening to long keeps the sign, so -1 stays -1.
	/// </summary>
	public override long ToInt64() => this.value;

	public override double ToDouble() => this.value;
}
