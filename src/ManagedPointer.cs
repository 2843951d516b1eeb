using System;
using System.Reflection;

/// <summary>
/// A System.Reflection.Pointer box and the pointer type it was boxed as. Its type code is UInt32 in
/// a 32-bit process and UInt64 in a 64-bit one, the pointer codes of GetCommonTypeCode.
/// </summary>
public unsafe class ManagedPointer : AccessorBase
{
	readonly object boxed;
	readonly Type targetType;

	public ManagedPointer(object boxed, Type targetType)
	{
		this.boxed = boxed;
		this.targetType = targetType;
	}

	public Type GetTargetType() => this.targetType;

	public override TypeCode GetTypeCode() => IntPtr.Size == 4 ? TypeCode.UInt32 : TypeCode.UInt64;

	public override long ToInt64() => (long)Pointer.Unbox(this.boxed);

	public override double ToDouble() => this.ToInt64();
}
