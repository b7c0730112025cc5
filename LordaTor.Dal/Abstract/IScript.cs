/*
 * Anything that can be run as one batch of script text: a caller's own plain SQL or a stored
 * procedure call that renders itself.
 */
namespace LordaTor.Dal.Abstract
{
    public interface IScript
    {
        /// <summary>
        /// Returns the text to execute.
        /// </summary>
        string GetScript();
    }
}
