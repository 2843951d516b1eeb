using System;

public class DoubleValue : AccessorBase
{
	readonly double value;

	public DoubleValue(double value)
	{
		this.value = value;
	}

	public override TypeCode GetTypeCode() => TypeCode.Double;

	/// <summary>
	/// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
	/// </summary>
	public override long ToInt64() => (long)this.value;

	public override double ToDouble() => this.value;
}
