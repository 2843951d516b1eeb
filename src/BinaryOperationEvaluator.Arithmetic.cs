/*
 * Implements subtraction, multiplication, division and remainder on IOperand values, picking an
 * arithmetic branch from a type code and wrapping the result in a new Int32Value, Int64Value,
 * SingleValue, DoubleValue or ManagedPointer. Subtract, multiply and divide branch on
 * GetCommonTypeCode of both operands, while remainder branches on the left operand's type code
 * alone. The isUnsigned flag reads integer operands through ToUInt32/ToUInt64 and, in the floating
 * branches, dereferences each operand before conversion. checkOverflow makes integer subtraction
 * and multiplication throw OverflowException instead of wrapping, and any unsupported type code
 * throws InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class BinaryOperationEvaluator
{
    private unsafe IOperand SubtractOperands(IOperand left, IOperand right, bool checkOverflow, bool isUnsigned)
    {
        // The common type code of both operands selects the branch, so a mixed pair is handled at
        // the width GetCommonTypeCode reports rather than at either operand's own width.
        TypeCode typeCode = GetCommonTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int result;
                    if (isUnsigned)
                    {
                        uint leftUnsigned = left.ToUInt32();
                        uint rightUnsigned = right.ToUInt32();
                        // The subtraction is done in uint so that checked mode catches unsigned
                        // underflow. The cast back to int reinterprets the bits, so 1 - 2 gives
                        // -1 when unchecked.
                        result = (int)(checkOverflow ? checked(leftUnsigned - rightUnsigned) : (leftUnsigned - rightUnsigned));
                    }
                    else
                    {
                        int leftValue = left.ToInt32(), rightValue = right.ToInt32();
                        // In checked mode int.MinValue - 1 throws OverflowException; unchecked, it
                        // wraps to int.MaxValue.
                        result = checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue);
                    }
                    return new Int32Value(result);
                }
            // A UInt32 common code is handled as pointer arithmetic: the 32-bit difference of the
            // two operands becomes the raw address of a newly built ManagedPointer.
            case TypeCode.UInt32:
                {
                    int offset;
                    if (isUnsigned)
                    {
                        uint leftValue = left.ToUInt32(), rightValue = right.ToUInt32();
                        offset = (int)(checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue));
                    }
                    else
                    {
                        int leftValue = left.ToInt32(), rightValue = right.ToInt32();
                        offset = checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue);
                    }
                    // Takes whichever operand's own type code equals the common code as the
                    // pointer, so the pointer may sit on either side; when left does not match,
                    // right is cast and used.
                    ManagedPointer pointer = left.GetTypeCode() != typeCode ? (ManagedPointer)right : (ManagedPointer)left;
                    void* address = new IntPtr(offset).ToPointer();
                    // Pointer.Box pairs the computed address with the source pointer's target
                    // type, so the returned ManagedPointer keeps the same element type as the
                    // operand it came from.
                    object boxed = Pointer.Box(address, pointer.GetTargetType());
                    return new ManagedPointer(boxed, pointer.GetTargetType());
                }
            case TypeCode.Int64:
                {
                    long result;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64(), rightValue = right.ToUInt64();
                        // For example 0 - 1 as ulong throws in checked mode; unchecked it gives
                        // ulong.MaxValue, which the cast to long turns into -1.
                        result = (long)(checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue));
                    }
                    else
                    {
                        long leftValue = left.ToInt64(), rightValue = right.ToInt64();
                        result = checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue);
                    }
                    return new Int64Value(result);
                }
            case TypeCode.UInt64:
                {
                    long offset;
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64(), rightValue = right.ToUInt64();
                        offset = (long)(checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue));
                    }
                    else
                    {
                        long leftValue = left.ToInt64(), rightValue = right.ToInt64();
                        offset = checkOverflow ? checked(leftValue - rightValue) : (leftValue - rightValue);
                    }
                    // Same operand selection as the UInt32 branch written the other way round:
                    // left wins whenever its type code matches, otherwise right is used.
                    ManagedPointer pointer = left.GetTypeCode() == typeCode ? (ManagedPointer)left : (ManagedPointer)right;
                    void* address = new IntPtr(offset).ToPointer();
                    object boxed = Pointer.Box(address, pointer.GetTargetType());
                    return new ManagedPointer(boxed, pointer.GetTargetType());
                }
            case TypeCode.Single:
                {
                    // checkOverflow is never consulted for floats; overflowing results become
                    // infinity rather than throwing, and isUnsigned here only triggers
                    // dereferencing of both operands.
                    float leftValue = (isUnsigned ? left.Dereference() : left).ToSingle(), rightValue = (isUnsigned ? right.Dereference() : right).ToSingle();
                    return new SingleValue(leftValue - rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.Dereference() : left).ToDouble(), rightValue = (isUnsigned ? right.Dereference() : right).ToDouble();
                    return new DoubleValue(leftValue - rightValue);
                }
            default:
                throw new InvalidOperationException();
        }
    }
    private IOperand MultiplyOperands(IOperand left, IOperand right, bool checkOverflow, bool isUnsigned)
    {
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint leftUnsigned = left.ToUInt32();
                        uint rightUnsigned = right.ToUInt32();
                        // For example 65536 * 65536 is 2^32, one past uint.MaxValue: checked mode
                        // throws OverflowException, unchecked wraps to 0.
                        return new Int32Value((int)(checkOverflow ? checked(leftUnsigned * rightUnsigned) : (leftUnsigned * rightUnsigned)));
                    }
                    else
                    {
                        int leftSigned = left.ToInt32();
                        int rightSigned = right.ToInt32();
                        // Signed overflow is detected against the int range, so 65536 * 65536 also
                        // throws here when checked but wraps to 0 otherwise.
                        return new Int32Value(checkOverflow ? checked(leftSigned * rightSigned) : (leftSigned * rightSigned));
                    }
                }
            case TypeCode.Int64:
                {
                    if (isUnsigned)
                    {
                        ulong leftValue = left.ToUInt64(), rightValue = right.ToUInt64();
                        return new Int64Value((long)(checkOverflow ? checked(leftValue * rightValue) : (leftValue * rightValue)));
                    }
                    else
                    {
                        long leftValue = left.ToInt64(), rightValue = right.ToInt64();
                        return new Int64Value(checkOverflow ? checked(leftValue * rightValue) : (leftValue * rightValue));
                    }
                }
            case TypeCode.Single:
                {
                    float leftValue = (isUnsigned ? left.Dereference() : left).ToSingle(), rightValue = (isUnsigned ? right.Dereference() : right).ToSingle();
                    return new SingleValue(leftValue * rightValue);
                }
            case TypeCode.Double:
                {
                    double leftValue = (isUnsigned ? left.Dereference() : left).ToDouble(), rightValue = (isUnsigned ? right.Dereference() : right).ToDouble();
                    return new DoubleValue(leftValue * rightValue);
                }
            default:
                throw new InvalidOperationException();
        }
    }
    /// <summary>
    /// Takes no overflow flag; integer branches throw DivideByZeroException on a zero divisor
    /// whatever the caller wants.
    /// </summary>
    private IOperand DivideOperands(IOperand left, IOperand right, bool isUnsigned)
    {
        switch (GetCommonTypeCode(left, right))
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint dividend = left.ToUInt32(), divisor = right.ToUInt32();
                        // Unsigned reading changes the answer: the bits of -1 are 4294967295, and
                        // 4294967295 / 2 gives 2147483647, whereas the signed branch gives 0.
                        uint quotient = dividend / divisor;
                        return new Int32Value((int)quotient);
                    }
                    else
                    {
                        int dividend = left.ToInt32(), divisor = right.ToInt32();
                        // Signed division truncates toward zero, so -7 / 2 yields -3, not -4.
                        return new Int32Value(dividend / divisor);
                    }
                }
            case TypeCode.Int64:
                {
                    if (isUnsigned)
                    {
                        ulong dividend = left.ToUInt64(), divisor = right.ToUInt64();
                        ulong quotient = dividend / divisor;
                        return new Int64Value((long)quotient);
                    }
                    else
                    {
                        long dividend = left.ToInt64(), divisor = right.ToInt64();
                        return new Int64Value(dividend / divisor);
                    }
                }
            case TypeCode.Single:
                {
                    float dividend = (isUnsigned ? left.Dereference() : left).ToSingle(), divisor = (isUnsigned ? right.Dereference() : right).ToSingle();
                    // A zero divisor yields infinity or NaN instead of an exception, unlike the
                    // integer branches.
                    return new SingleValue(dividend / divisor);
                }
            case TypeCode.Double:
                {
                    double dividend = (isUnsigned ? left.Dereference() : left).ToDouble(), divisor = (isUnsigned ? right.Dereference() : right).ToDouble();
                    return new DoubleValue(dividend / divisor);
                }
            default:
                throw new InvalidOperationException();
        }
    }
    private IOperand RemainderOperands(IOperand left, IOperand right, bool isUnsigned)
    {
        // Dispatches on the left operand alone and converts the right operand to the same width;
        // with no floating branch, a Single or Double left operand reaches the default case.
        switch (left.GetTypeCode())
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint dividend = left.ToUInt32();
                        uint divisor = right.ToUInt32();
                        // For example the bits of -7 read as uint are 4294967289, and 4294967289 %
                        // 3 is 0, while the signed branch below gives -1.
                        uint remainder = dividend % divisor;
                        return new Int32Value((int)remainder);
                    }
                    int signedDividend = left.ToInt32();
                    int signedDivisor = right.ToInt32();
                    // The signed remainder takes the dividend's sign: -7 % 3 is -1 and 7 % -3 is
                    // 1.
                    return new Int32Value(signedDividend % signedDivisor);
                }
            case TypeCode.Int64:
                {
                    if (isUnsigned)
                    {
                        ulong dividend = left.ToUInt64(), divisor = right.ToUInt64();
                        ulong remainder = dividend % divisor;
                        return new Int64Value((long)remainder);
                    }
                    else
                    {
                        long dividend = left.ToInt64();
                        long divisor = right.ToInt64();
                        // A zero divisor throws DivideByZeroException here as in the other integer
                        // branches.
                        long remainder = dividend % divisor;
                        return new Int64Value(remainder);
                    }
                }
            default:
                // Reached for every left type code other than Int32 and Int64, including pointer
                // and floating operands.
                throw new InvalidOperationException();
        }
    }
}
