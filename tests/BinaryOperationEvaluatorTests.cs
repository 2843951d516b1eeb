using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class BinaryOperationEvaluatorTests
{
	static readonly int DivideByZero = typeof(DivideByZeroException).MetadataToken;

	/// <summary>
	/// Writes the parts in order, an OpCode as its byte, and runs the code from a pinned array.
	/// </summary>
	static IOperand Run(object[] parts, params IOperand[] arguments)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// BinaryWriter writes little-endian, and an untyped literal is an int of four bytes, so a
		// clause kind or ldarg.s index needs a (byte) cast. Parts of other types are skipped.
		foreach (object part in parts)
		{
			switch (part)
			{
				// OpCode.Value is a short; the cast keeps only one-byte opcodes intact, and every
				// test here uses only those.
				case OpCode opcode: writer.Write((byte)opcode.Value); break;
				case byte value: writer.Write(value); break;
				case short value: writer.Write(value); break;
				case int value: writer.Write(value); break;
				case long value: writer.Write(value); break;
				case float value: writer.Write(value); break;
				case double value: writer.Write(value); break;
			}
		}
		// Pinned so the raw address stays valid while the evaluator reads; freed even when Run
		// throws, which several tests expect.
		GCHandle code = GCHandle.Alloc(stream.ToArray(), GCHandleType.Pinned);
		try
		{
			return new BinaryOperationEvaluator(typeof(object).Module, code.AddrOfPinnedObject().ToInt64()).Run(arguments);
		}
		finally
		{
			code.Free();
		}
	}

	/// <summary>
	/// Code with no clauses that ends in ret.
	/// </summary>
	static IOperand Eval(params object[] body) => Run(new object[] { (short)0 }.Concat(body).Append(OpCodes.Ret).ToArray());

	static ManagedPointer PointerAt(long address) => new ManagedPointer(Pointer.Box((void*)address, typeof(int*)), typeof(int*));

	[Fact]
	public void AddWrapsAndUnsignedOverflowThrows()
	{
		Assert.Equal(0, Eval(OpCodes.Ldc_I4, -1, OpCodes.Ldc_I4, 1, OpCodes.Add).ToInt32());
		Assert.Throws<OverflowException>(() => Eval(OpCodes.Ldc_I4, -1, OpCodes.Ldc_I4, 1, OpCodes.Add_Ovf_Un));
	}

	[Fact]
	public void SubtractGoesNegativeAndUnsignedUnderflowThrows()
	{
		Assert.Equal(-2, Eval(OpCodes.Ldc_I4, 3, OpCodes.Ldc_I4, 5, OpCodes.Sub).ToInt32());
		Assert.Throws<OverflowException>(() => Eval(OpCodes.Ldc_I4, 3, OpCodes.Ldc_I4, 5, OpCodes.Sub_Ovf_Un));
	}

	[Fact]
	public void MultiplyAndUnsignedOverflowThrows()
	{
		Assert.Equal(42, Eval(OpCodes.Ldc_I4, 6, OpCodes.Ldc_I4, 7, OpCodes.Mul).ToInt32());
		Assert.Throws<OverflowException>(() => Eval(OpCodes.Ldc_I4, 0x10000, OpCodes.Ldc_I4, 0x10000, OpCodes.Mul_Ovf_Un));
	}

	[Fact]
	public void DivideAndByZeroThrows()
	{
		Assert.Equal(3, Eval(OpCodes.Ldc_I4, 7, OpCodes.Ldc_I4, 2, OpCodes.Div).ToInt32());
		Assert.Throws<DivideByZeroException>(() => Eval(OpCodes.Ldc_I4, 7, OpCodes.Ldc_I4, 0, OpCodes.Div));
	}

	[Fact]
	public void RemainderFollowsTheDividendAndUnsignedTakesTheBits()
	{
		Assert.Equal(-1, Eval(OpCodes.Ldc_I4, -7, OpCodes.Ldc_I4, 2, OpCodes.Rem).ToInt32());
		Assert.Equal(1, Eval(OpCodes.Ldc_I4, -1, OpCodes.Ldc_I4, 2, OpCodes.Rem_Un).ToInt32());
	}

	[Fact]
	public void CommonTypeIsTheWiderAndAPointerTakesNoFloat()
	{
		IOperand wide = Eval(OpCodes.Ldc_I4, 1, OpCodes.Ldc_I8, 2L, OpCodes.Add);
		Assert.Equal(TypeCode.Int64, wide.GetTypeCode());
		Assert.Equal(3L, wide.ToInt64());
		IOperand real = Eval(OpCodes.Ldc_I4, 1, OpCodes.Ldc_R8, 0.5, OpCodes.Add);
		Assert.Equal(TypeCode.Double, real.GetTypeCode());
		Assert.Equal(1.5, real.ToDouble());
		IOperand single = Eval(OpCodes.Ldc_R4, 1.25f, OpCodes.Dup, OpCodes.Add);
		Assert.Equal(TypeCode.Single, single.GetTypeCode());
		Assert.Equal(2.5f, single.ToSingle());
		// ldarg.s 0 pushes the pointer; a pointer with a double has no common code, so Add throws.
		Assert.Throws<InvalidOperationException>(() => Run(new object[] { (short)0, OpCodes.Ldarg_S, (byte)0, OpCodes.Ldc_R8, 1.0, OpCodes.Add, OpCodes.Ret }, PointerAt(0x1000)));
	}

	[Fact]
	public void PointerMovesByAnOffsetOnEitherSide()
	{
		// Each form gives 0x1008: pointer + 8 as Int32, 8 as Int64 + pointer, and pointer - (-8).
		foreach (object[] code in new[]
		{
			new object[] { (short)0, OpCodes.Ldarg_S, (byte)0, OpCodes.Ldc_I4, 8, OpCodes.Add, OpCodes.Ret },
			new object[] { (short)0, OpCodes.Ldc_I8, 8L, OpCodes.Ldarg_S, (byte)0, OpCodes.Add, OpCodes.Ret },
			new object[] { (short)0, OpCodes.Ldarg_S, (byte)0, OpCodes.Ldc_I4, -8, OpCodes.Sub, OpCodes.Ret },
		})
		{
			ManagedPointer moved = Assert.IsType<ManagedPointer>(Run(code, PointerAt(0x1000)));
			Assert.Equal(0x1008L, moved.ToInt64());
			Assert.Equal(typeof(int*), moved.GetTargetType());
		}
	}

	[Fact]
	public void CatchGoesToTheInnermostMatchingHandler()
	{
		// One clause: 1 / 0 at 19 to 29 in the region [19, 30), the handler at 31 returns -1.
		Assert.Equal(-1, Run(new object[]
		{
			(short)1, (byte)0, 19, 30, 31, DivideByZero,
			OpCodes.Ldc_I4, 1, OpCodes.Ldc_I4, 0, OpCodes.Div, OpCodes.Ret, OpCodes.Ldc_I4, -1, OpCodes.Ret,
		}).ToInt32());
		// Outer region [36, 48) given first, inner [46, 47) around the div; their handlers return -1 and -2.
		Assert.Equal(-2, Run(new object[]
		{
			(short)2, (byte)0, 36, 48, 48, DivideByZero, (byte)0, 46, 47, 54, DivideByZero,
			OpCodes.Ldc_I4, 1, OpCodes.Ldc_I4, 0, OpCodes.Div, OpCodes.Ret,
			OpCodes.Ldc_I4, -1, OpCodes.Ret, OpCodes.Ldc_I4, -2, OpCodes.Ret,
		}).ToInt32());
		// A catch of another type lets the exception leave Run.
		Assert.Throws<DivideByZeroException>(() => Run(new object[]
		{
			(short)1, (byte)0, 19, 30, 31, typeof(OverflowException).MetadataToken,
			OpCodes.Ldc_I4, 1, OpCodes.Ldc_I4, 0, OpCodes.Div, OpCodes.Ret, OpCodes.Ldc_I4, -1, OpCodes.Ret,
		}));
	}
}
