using System;

public class SingleValue : AccessorBase
{
	readonly float value;

	public SingleValue(float value)
	{
		this.value = value;
	}

	public override TypeCode GetTypeCode() => TypeCode.Single;

	public override long ToInt64() => (long)this.value;

	/// <summary>
	/// Widening float to double is exact, so ToSingle gives back the stored value unchanged.
	/// </summary>
	public override double ToDouble() => this.value;
}
