using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class BinaryOperationEvaluator
{
    readonly Dictionary<uint, OpcodeHandler> handlers;
    readonly Module module;
    readonly long baseAddress;
    int instructionIndex;
    Type currentType;
    Stack<AccessorBase> evaluationStack;
    static readonly Dictionary<int, object> constantCache = new Dictionary<int, object>();
    static readonly Dictionary<MethodBase, DynamicMethod> dynamicMethodCache = new Dictionary<MethodBase, DynamicMethod>();
    List<IOperand> argumentValues = new List<IOperand>();
    List<ExceptionClause> clauseList = new List<ExceptionClause>();
    Stack<ExceptionClause> clauseStack = new Stack<ExceptionClause>();
    Stack<int> indexStack = new Stack<int>();
    Exception pendingException;
    BasicBlock currentBlock;
    List<IntPtr> allocations = new List<IntPtr>();

	public BinaryOperationEvaluator(Module module, long baseAddress)
	{
		this.module = module;
		this.baseAddress = baseAddress;
		this.evaluationStack = new Stack<AccessorBase>();
		this.handlers = new Dictionary<uint, OpcodeHandler>
		{
			[(uint)OpCodes.Ldarg_S.Value] = () => this.PushValue(this.argumentValues[this.ReadByte()]),
			[(uint)OpCodes.Ldc_I4.Value] = () => this.PushValue(new Int32Value(this.ReadInt32())),
			[(uint)OpCodes.Ldc_I8.Value] = () => this.PushValue(new Int64Value(this.ReadInt64())),
			[(uint)OpCodes.Ldc_R4.Value] = () => this.PushValue(new SingleValue(this.ReadSingle())),
			[(uint)OpCodes.Ldc_R8.Value] = () => this.PushValue(new DoubleValue(this.ReadDouble())),
			[(uint)OpCodes.Dup.Value] = () => this.PushValue(this.PeekValue()),
			[(uint)OpCodes.Add.Value] = () => this.ApplyToTop((left, right) => this.ApplyBinaryOperation(left, right, false, false)),
			[(uint)OpCodes.Add_Ovf.Value] = () => this.ApplyToTop((left, right) => this.ApplyBinaryOperation(left, right, true, false)),
			[(uint)OpCodes.Add_Ovf_Un.Value] = () => this.ApplyToTop((left, right) => this.ApplyBinaryOperation(left, right, true, true)),
			[(uint)OpCodes.Sub.Value] = () => this.ApplyToTop((left, right) => this.SubtractOperands(left, right, false, false)),
			[(uint)OpCodes.Sub_Ovf.Value] = () => this.ApplyToTop((left, right) => this.SubtractOperands(left, right, true, false)),
			[(uint)OpCodes.Sub_Ovf_Un.Value] = () => this.ApplyToTop((left, right) => this.SubtractOperands(left, right, true, true)),
			[(uint)OpCodes.Mul.Value] = () => this.ApplyToTop((left, right) => this.MultiplyOperands(left, right, false, false)),
			[(uint)OpCodes.Mul_Ovf.Value] = () => this.ApplyToTop((left, right) => this.MultiplyOperands(left, right, true, false)),
			[(uint)OpCodes.Mul_Ovf_Un.Value] = () => this.ApplyToTop((left, right) => this.MultiplyOperands(left, right, true, true)),
			[(uint)OpCodes.Div.Value] = () => this.ApplyToTop((left, right) => this.DivideOperands(left, right, false)),
			[(uint)OpCodes.Div_Un.Value] = () => this.ApplyToTop((left, right) => this.DivideOperands(left, right, true)),
			[(uint)OpCodes.Rem.Value] = () => this.ApplyToTop((left, right) => this.RemainderOperands(left, right, false)),
			[(uint)OpCodes.Rem_Un.Value] = () => this.ApplyToTop((left, right) => this.RemainderOperands(left, right, true)),
		};
	}

	/// <summary>
	/// The code starts with an Int16 count of 17-byte clause records. Every offset counts bytes from
	/// baseAddress, header included. An exception goes to the innermost clause around the failing
	/// opcode that has a handler for it, and leaves Run when there is none.
	/// </summary>
	public IOperand Run(params IOperand[] arguments)
	{
		this.argumentValues.AddRange(arguments);
		short count = this.ReadInt16();
		for (int i = 0; i < count; i++)
		{
			this.ReadExceptionClause();
		}
		while (true)
		{
			int offset = this.instructionIndex;
			try
			{
				byte opcode = this.ReadByte();
				if (opcode == OpCodes.Ret.Value)
				{
					return this.PopValue();
				}
				this.handlers[opcode]();
			}
			catch (Exception exception)
			{
				this.pendingException = exception;
				int handlerOffset = -1;
				for (int i = 0; i < this.clauseList.Count && handlerOffset < 0; i++)
				{
					handlerOffset = this.clauseList[i].FindHandler(offset, exception, this.module);
				}
				if (handlerOffset < 0)
				{
					throw;
				}
				this.evaluationStack.Clear();
				this.instructionIndex = handlerOffset;
			}
		}
	}

	void ApplyToTop(Func<IOperand, IOperand, IOperand> operation)
	{
		IOperand right = this.PopValue();
		this.PushValue(operation(this.PopValue(), right));
	}

    void PushValue(IOperand value) => this.evaluationStack.Push(value.ToAccessor());

	IOperand PopValue() => this.evaluationStack.Pop();

	IOperand PeekValue() => this.evaluationStack.Peek();

	byte ReadByte()
	{
		// Each read advances instructionIndex by the width it read, so the order of reads must
		// match the encoded layout.
		byte result = Marshal.ReadByte(new IntPtr(this.baseAddress + this.instructionIndex));
		this.instructionIndex += 1;
		return result;
	}

	short ReadInt16()
	{
		short result = Marshal.ReadInt16(new IntPtr(this.baseAddress + this.instructionIndex));
		this.instructionIndex += 2;
		return result;
	}

	int ReadInt32()
	{
		int result = Marshal.ReadInt32(new IntPtr(this.baseAddress + this.instructionIndex));
		this.instructionIndex += 4;
		return result;
	}

	long ReadInt64()
	{
		long result = Marshal.ReadInt64(new IntPtr(this.baseAddress + this.instructionIndex));
		this.instructionIndex += 8;
		return result;
	}

	/// <summary>
	/// The four bytes are reinterpreted as a float rather than converted numerically.
	/// </summary>
	float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(this.ReadInt32()), 0);

	double ReadDouble() => BitConverter.ToDouble(BitConverter.GetBytes(this.ReadInt64()), 0);

	void ReadExceptionClause()
	{
		// The record layout is a kind byte followed by four Int32 values, 17 bytes in all.
		byte kind = this.ReadByte();
		int primary = this.ReadInt32();
		int secondary = this.ReadInt32();
		int handlerOffset = this.ReadInt32();
		int handlerArgument = this.ReadInt32();

		ExceptionClause clause = null;
		for (int i = 0; i < this.clauseList.Count; i++)
		{
			ExceptionClause existing = this.clauseList[i];
			// Records with the same primary and secondary values share one clause, so several
			// handlers can attach to the same region.
			if (existing.GetPrimary() == primary && existing.GetSecondary() == secondary)
			{
				clause = existing;
				break;
			}
		}

		if (clause == null)
		{
			clause = new ExceptionClause(primary, secondary);
			bool inserted = false;
			for (int i = 0; i < this.clauseList.Count; i++)
			{
				ExceptionClause other = this.clauseList[i];
				// New clauses go before the first clause that CompareSlots ranks after them, and
				// equal ones go after it. This keeps clauseList sorted as long as it was sorted to
				// begin with.
				if (clause.CompareSlots(other) < 0)
				{
					this.clauseList.Insert(i, clause);
					inserted = true;
					break;
				}
			}
			if (!inserted)
			{
				this.clauseList.Add(clause);
			}
		}

		// The handler is added whether the clause was just created or found, so duplicate records
		// add duplicate handlers.
		clause.Add(kind, handlerOffset, handlerArgument);
	}

	TypeCode GetCommonTypeCode(IOperand left, IOperand right)
	{
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();

		// Empty means the pair cannot be added, and ApplyBinaryOperation then throws
		// InvalidOperationException.
		if (leftType == TypeCode.Empty || leftType == TypeCode.Object
			|| rightType == TypeCode.Empty || rightType == TypeCode.Object)
		{
			return TypeCode.Empty;
		}

		// UInt32 and UInt64 stand for pointer operands here. A 32-bit pointer pairs only with an
		// Int32 offset, and a 64-bit pointer with an Int32 or Int64 offset.
		if (leftType == TypeCode.UInt32)
		{
			return rightType == TypeCode.Int32 ? leftType : TypeCode.Empty;
		}
		if (rightType == TypeCode.UInt32)
		{
			return leftType == TypeCode.Int32 ? rightType : TypeCode.Empty;
		}

		if (leftType == TypeCode.UInt64)
		{
			return rightType == TypeCode.Int32 || rightType == TypeCode.Int64 ? leftType : TypeCode.Empty;
		}
		if (rightType == TypeCode.UInt64)
		{
			return leftType == TypeCode.Int32 || leftType == TypeCode.Int64 ? rightType : TypeCode.Empty;
		}

		// For plain numbers the wider kind wins, in the order Double, Single, Int64, Int32.
		if (leftType == TypeCode.Double || rightType == TypeCode.Double)
		{
			return TypeCode.Double;
		}
		if (leftType == TypeCode.Single || rightType == TypeCode.Single)
		{
			return TypeCode.Single;
		}
		if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
		{
			return TypeCode.Int64;
		}
		return TypeCode.Int32;
	}

	/// <summary>
	/// checkOverflow turns on overflow checking and isUnsigned selects unsigned operands. For example,
	/// with both set, 0xFFFFFFFF + 1 throws OverflowException. With checkOverflow clear the sum wraps
	/// to 0.
	/// </summary>
	unsafe IOperand ApplyBinaryOperation(IOperand left, IOperand right, bool checkOverflow, bool isUnsigned)
	{
		TypeCode commonType = GetCommonTypeCode(left, right);
		switch (commonType)
		{
			case TypeCode.Int32:
			{
				int sum;
				if (isUnsigned)
				{
					uint leftValue = left.ToUInt32();
					uint rightValue = right.ToUInt32();
					// The unsigned sum is cast back to int bit for bit, and this cast never
					// throws.
					sum = (int)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
				}
				else
				{
					int leftValue = left.ToInt32();
					int rightValue = right.ToInt32();
					sum = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
				}
				return new Int32Value(sum);
			}
			case TypeCode.UInt32:
			{
				int address;
				if (isUnsigned)
				{
					uint leftValue = left.ToUInt32();
					uint rightValue = right.ToUInt32();
					address = (int)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
				}
				else
				{
					int leftValue = left.ToInt32();
					int rightValue = right.ToInt32();
					address = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
				}
				// The pointer is whichever operand carries the common type, because the other is
				// the integer offset. The new pointer keeps that operand's target type.
				ManagedPointer pointer = left.GetTypeCode() != commonType ? (ManagedPointer)right : (ManagedPointer)left;
				object boxed = Pointer.Box(new IntPtr(address).ToPointer(), pointer.GetTargetType());
				return new ManagedPointer(boxed, pointer.GetTargetType());
			}
			case TypeCode.Int64:
			{
				long sum;
				if (isUnsigned)
				{
					ulong leftValue = left.ToUInt64();
					ulong rightValue = right.ToUInt64();
					sum = (long)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
				}
				else
				{
					long leftValue = left.ToInt64();
					long rightValue = right.ToInt64();
					sum = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
				}
				return new Int64Value(sum);
			}
			case TypeCode.UInt64:
			{
				long address;
				if (isUnsigned)
				{
					ulong leftValue = left.ToUInt64();
					ulong rightValue = right.ToUInt64();
					address = (long)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
				}
				else
				{
					long leftValue = left.ToInt64();
					long rightValue = right.ToInt64();
					address = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
				}
				ManagedPointer pointer = left.GetTypeCode() != commonType ? (ManagedPointer)right : (ManagedPointer)left;
				object boxed = Pointer.Box(new IntPtr(address).ToPointer(), pointer.GetTargetType());
				return new ManagedPointer(boxed, pointer.GetTargetType());
			}
			case TypeCode.Single:
			{
				// In unsigned mode the floating operands are dereferenced before they are
				// converted.
				float leftValue = (isUnsigned ? left.Dereference() : left).ToSingle();
				float rightValue = (isUnsigned ? right.Dereference() : right).ToSingle();
				return new SingleValue(leftValue + rightValue);
			}
			case TypeCode.Double:
			{
				double leftValue = (isUnsigned ? left.Dereference() : left).ToDouble();
				double rightValue = (isUnsigned ? right.Dereference() : right).ToDouble();
				return new DoubleValue(leftValue + rightValue);
			}
			default:
				throw new InvalidOperationException();
		}
	}
}
