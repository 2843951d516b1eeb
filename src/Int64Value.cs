using System;

public class Int64Value : AccessorBase
{
	readonly long value;

	public Int64Value(long value)
	{
		this.value = value;
	}

	public override TypeCode GetTypeCode() => TypeCode.Int64;

	/// <summary>
	/// ToInt32 from AccessorBase keeps only the low 32 bits of this value, so 0x100000001 gives 1.
	/// </summary>
	public override long ToInt64() => this.value;

	public override double ToDouble() => this.value;
}
