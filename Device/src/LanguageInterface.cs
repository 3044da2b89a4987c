using System;
using System.Windows.Forms;

namespace Device
{
    /// <summary>
    /// Language Interface Used to Translate User Strings
    /// </summary>
    public static class LanguageInterface
    {
        /// <summary>
        /// Translating a string using language translation interface. Since this class is an external file and external assemblies use this
        /// language object so we need to call its methods with reflection interface, to avoid deep dependancies on other assemblies 
        /// </summary>
        /// <param name="textID">The text ID to convert</param>
        /// <param name="languageObject">The translation object</param>
        /// <returns>The translated text</returns>
        public static string GetString(string textID, object languageObject)
        {
            // Any failure in the reflective call, including a null language object or no public
            // GetString method, is swallowed and yields null.
            try
            {
                Type objType = languageObject.GetType();
                System.Reflection.MethodInfo methodinfoGetString = objType.GetMethod("GetString");

                object[] parameters = new object[] { textID };

                // The target GetString must take a single string argument; a non-string result
                // falls through to the null return.
                Object objresults = methodinfoGetString.Invoke(languageObject, parameters);
                if (objresults is string)
                    return objresults.ToString();
            }
            catch (Exception)
            { }

            return null;
        }
    }
}
