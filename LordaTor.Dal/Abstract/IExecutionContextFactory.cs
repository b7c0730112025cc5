/*
 * Builds execution contexts; each call gives a new context that the caller owns and disposes.
 */
namespace LordaTor.Dal.Abstract
{
    public interface IExecutionContextFactory
    {
        IExecutionContext Create();
    }
}
