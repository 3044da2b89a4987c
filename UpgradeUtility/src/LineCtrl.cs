namespace Upgrade_Utility
{
    /// <summary>
    /// The separator lines of the main screen: the library's line control.
    /// </summary>
    internal class LineCtrl : FenvoRo.Common.Controls.LineControl
    {
    }
}
