/*
 * Button sets a user message can offer: OK alone, or Yes and No.
 */
namespace DataMatrixGenerator.Gui
{
    public enum AppMessageButtons
    {
        OkOnly,
        YesNo
    }
}
