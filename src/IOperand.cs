using System;

/// <summary>
/// Run takes and returns IOperand values; AccessorBase supplies the integer conversions.
/// </summary>
public interface IOperand
{
	AccessorBase ToAccessor();

	TypeCode GetTypeCode();

	int ToInt32();

	uint ToUInt32();

	long ToInt64();

	ulong ToUInt64();

	float ToSingle();

	double ToDouble();

	IOperand Dereference();
}
