using System;
using System.Runtime.InteropServices;

static class Program
{
	static int Run(byte[] code, params IOperand[] arguments)
	{
		GCHandle pinned = GCHandle.Alloc(code, GCHandleType.Pinned);
		try
		{
			return new BinaryOperationEvaluator(typeof(object).Module, pinned.AddrOfPinnedObject().ToInt64()).Run(arguments).ToInt32();
		}
		finally
		{
			pinned.Free();
		}
	}

	static void Main()
	{
		// (a + b) * c: no clauses; ldarg.s 0, ldarg.s 1, add, ldarg.s 2, mul, ret.
		byte[] sum = { 0, 0, 0x0E, 0, 0x0E, 1, 0x58, 0x0E, 2, 0x5A, 0x2A };
		Console.WriteLine(Run(sum, new Int32Value(2), new Int32Value(3), new Int32Value(4)));

		// One clause: a catch (kind 0) around offsets 19 to 30 with its handler at 31, of the type
		// whose token is written at 15. Then ldc.i4 1, ldc.i4 0, div, ret; the handler: ldc.i4 -1, ret.
		byte[] divide =
		{
			1, 0,
			0, 19, 0, 0, 0, 30, 0, 0, 0, 31, 0, 0, 0, 0, 0, 0, 0,
			0x20, 1, 0, 0, 0, 0x20, 0, 0, 0, 0, 0x5B, 0x2A,
			0x20, 0xFF, 0xFF, 0xFF, 0xFF, 0x2A,
		};
		BitConverter.GetBytes(typeof(DivideByZeroException).MetadataToken).CopyTo(divide, 15);
		Console.WriteLine(Run(divide));
	}
}
