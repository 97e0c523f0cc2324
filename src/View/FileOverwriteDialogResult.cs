/*
 * Answers to an overwrite prompt, including ones that apply to all remaining files.
 */
namespace SimFlightPath.View
{
    public enum FileOverwriteDialogResult
    {
        Yes,
        No,
        YesToAll,
        NoToAll,
        Cancel,
    }
}
