using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
namespace Device
{
    /// <summary>
    /// Utility that replaces one element of an XML document with an EncryptedData element. A fresh
    /// random AES session key encrypts the element, and the RSA public key encrypts only that
    /// session key.
    /// </summary>
    class EncryptXml
    {
        // Static utility class; the private constructor prevents instantiation.
        private EncryptXml()
        {
        }

        /// <summary>
        /// Only the first element with the given tag name is encrypted; any later elements with the
        /// same name are left as plain text. The document is changed in place.
        /// </summary>
        public static void Encrypt(XmlDocument Doc,
                                    string ElementToEncrypt,
                                    string EncryptionElementID,
                                    RSA Alg,
                                    string KeyName)
        {
            // Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (EncryptionElementID == null)
                throw new ArgumentNullException("EncryptionElementID");
            if (Alg == null)
                throw new ArgumentNullException("Alg");
            if (KeyName == null)
                throw new ArgumentNullException("KeyName");
            // Find the specified element in the XmlDocument
            // object and create a new XmlElemnt object.
            // GetElementsByTagName does not return null
            XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementToEncrypt)[0] as XmlElement;
            // Throw an XmlException if the element was not found.
            if (elementToEncrypt == null)
            {
                // The first match is null when no element has the tag name, and also when the
                // first match is not an XmlElement.
                throw new XmlException("The specified element was not found");

            }
            RijndaelManaged sessionKey = null;
            try
            {
                // Create a new Rijndael key.
                sessionKey = new RijndaelManaged();
                // 256 must match the XmlEncAES256Url method declared below; a reader picks the
                // cipher from that URL, not from the key itself.
                sessionKey.KeySize = 256;

                // Encrypt the element with the key.  
                EncryptedXml eXml = new EncryptedXml();

                // Passing false encrypts the whole element including its tag, which is why the
                // type below is XmlEncElementUrl rather than the content type.
                Byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, sessionKey, false);

                // Construct an EncryptedData object and populate
                // it with the desired encryption information.
                EncryptedData edElement = new EncryptedData();
                edElement.Type = EncryptedXml.XmlEncElementUrl;
                edElement.Id = EncryptionElementID;
                edElement.EncryptionMethod =
                    new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
                // Encrypt the session key and add it to an EncryptedKey element.
                EncryptedKey ek = new EncryptedKey();

                // The false flag selects PKCS#1 v1.5 padding, which agrees with the XmlEncRSA15Url
                // method set on the key below.
                Byte[] encryptedKey = EncryptedXml.EncryptKey(sessionKey.Key, Alg, false);

                ek.CipherData = new CipherData(encryptedKey);

                ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

                // Create a new DataReference element
                // for the KeyInfo element.  This optional
                // element specifies which EncryptedData
                // uses this key.  An XML document can have
                // multiple EncryptedData elements that use
                // different keys.
                DataReference dRef = new DataReference();

                // Specify the EncryptedData newly created element by setting the Uri
                // property to the value of the EncryptedData.Id property.
                dRef.Uri = "#" + EncryptionElementID;

                // Add the DataReference to the EncryptedKey.
                ek.AddReference(dRef);

                // Add the encrypted key to the
                // EncryptedData object.

                edElement.KeyInfo = new KeyInfo();

                // Add the KeyName to the encrypted key.
                KeyInfoName kin = new KeyInfoName();
                // The key name lets a recipient find the matching RSA private key; the value is
                // written out in clear text.
                kin.Value = KeyName;

                // Add the KeyName to the EncryptedKey object.
                ek.KeyInfo.AddClause(kin);

                // Add the KeyInfo object to the
                // EncryptedData object.
                edElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(ek));

                // Add the encrypted element data to the  
                // EncryptedData object.
                edElement.CipherData.CipherValue = encryptedElement;

                //Replace the element from the original XmlDocument
                // object with the EncryptedData element.
                EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);

            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (sessionKey != null)
                {
                    // Clear wipes the session key material even when encryption throws part way
                    // through.
                    sessionKey.Clear();
                }
            }


        }
    }
}
