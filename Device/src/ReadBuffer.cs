/*
 * Bundles a receive call's buffer, offset, length and timeout in one object; the buffer field
 * refers to the caller's array.
 */
namespace Device
{
    class ReadBuffer
    {
        public byte[] tmp_buf;
        public int tmp_OffSet;
        public int tmp_len;
        public int tmp_timer;

        public ReadBuffer(byte[] buf, int OffSet, int len, int timer)
        {
            tmp_buf = buf;
            tmp_OffSet = OffSet;
            tmp_len = len;
            tmp_timer = timer;
        }
    }
}
