namespace Device
{
    /// <summary>
    /// Blow types of a measured curve, numbered as DeviceFactory.Live's test types.
    /// </summary>
    enum nDataType
    {
        NDT_VALUE_FVL = 3   /**< a forced blow, analysed as a flow-volume loop */
    }
}
