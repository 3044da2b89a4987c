using System;
using System.Windows.Forms;



namespace Device
{
    //For doing the calibration check
    internal class CalibrationCheck
    {
        #region Definitions
        //Breathvolume factor for wet and dry
        private CalibrationCheck() { }
        /// <summary>
        /// Scales a volume by 0.98 when converting between wet and dry conditions.
        /// </summary>
        private const float WET_DRY_BREATH_FACTOR = 0.98F;
        public static int m_Temperature = -1;
        /// <summary>
        /// Whole-degree Celsius-to-Kelvin offset, so 22 °C becomes 295 K.
        /// </summary>
        private const int KELVIN_DEGREE = 273;
        private const int ENV_TEMP = 22;
        private const int BODY_TEMP = 37;
        #endregion 

        public static void SetTemperature(int newTemp)
        {
            //store the temperature
            m_Temperature = newTemp + KELVIN_DEGREE;
        }

        //Sets the Expiratory volume
        //PARAM: FVC -- Forced Vital Capacity( Complete Breath ) 
        public static float SetExpVolume(float fvc)
        {
            // Example: 4.00 × 0.98 = 3.92, rounded to two decimal places.
            return (float)Math.Round(fvc * WET_DRY_BREATH_FACTOR, 2);
        }

        //Sets the Inspiratory Volume
        //PARAM: FIVC -- Forced insparatory vital capacity
        public static float SetInspVolume(float fivc)
        {
            // Scales by 295/310, about 0.9516, so 5.00 becomes 4.76.
            fivc = fivc * ((float)(KELVIN_DEGREE + ENV_TEMP) / (KELVIN_DEGREE + BODY_TEMP));
            return (float)Math.Round(fivc, 2);
        }
    }
}
