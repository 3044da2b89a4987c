namespace Upgrade_Utility
{
    /// <summary>
    /// A message of the Upgrade Utility's own ("Compatible", "Upgrade Complete", a progress text);
    /// ToString() is the message. The same as the device library's message.
    /// </summary>
    internal class MessageEventArgs : Device.MessageEventArgs
    {
        internal MessageEventArgs(string message) : base(message)
        {
        }
    }
}
