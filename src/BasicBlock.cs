/// <summary>
/// Has no members, so it carries no state of its own.
/// </summary>
public class BasicBlock
{
}
