using System;

namespace Device
{
    /// <summary>
    /// Control and text bytes of the SpiroPro protocol.
    /// </summary>
    static class ASCII
    {
        public const byte ENQ = 0x05;   /**< opens a session */
        public const byte ACK = 0x06;   /**< live "measurement mode" packet code */
        public const byte SPACE = 0x20;
        public const byte ZERO = 0x30;
        public const byte R = 0x52;     /**< live "remote ready" packet code */
    }
}
