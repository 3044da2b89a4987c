using System;

namespace Device
{
    /// <summary>
    /// Holds the host's language object, set through DeviceFactory.SetTextSource. Dialogs pass it
    /// to LanguageInterface.GetString; while it is null they keep their English texts.
    /// </summary>
    static class LanguageText
    {
        public static object textSource;
    }
}
