using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;

namespace PELSATOR
{
    public class XMLSerializer : IDisposable
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A missing file is created holding a default LicenceData, and that same default instance
        /// is returned.
        /// </summary>
        public LicenceData GetXMLData(string XmlFileName)
        {
            if (!File.Exists(XmlFileName))
            {
                using (var fs = new FileStream(XmlFileName, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(LicenceData));
                    LicenceData mcLicenceData = new LicenceData(); // this is the data your going to write to the xml file

                    serializer.Serialize(fs, mcLicenceData);
                    return mcLicenceData;
                }
            }
            else
            {
                // DTDs are prohibited, so a file containing one throws instead of being read. With
                // no resolver, no external resources are fetched.
                using (var fs = new FileStream(XmlFileName, FileMode.Open))
                using (var reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer serializer1 = new XmlSerializer(typeof(LicenceData));
                    LicenceData mcLicenceData = (LicenceData)serializer1.Deserialize(reader);
                    return mcLicenceData;
                }
            }
        }

        public bool SaveXMLData(string XmlFileName, LicenceData mcLicenceData)
        {
            // Deleting first means OpenOrCreate starts from an empty file. Writing over a longer
            // existing file would otherwise leave its old tail after the new XML.
            if (File.Exists(XmlFileName))
                File.Delete(XmlFileName);

            using (var fs = new FileStream(XmlFileName, FileMode.OpenOrCreate))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenceData));
                serializer.Serialize(fs, mcLicenceData);
                // Returns true whenever it returns, and failures surface as exceptions.
                return true;
            }
        }

        ~XMLSerializer() // finalizer
        {
            Dispose(false);
        }


        // Dispose() calls Dispose(true), passing parameter equal to "true", which indicates that the object is being disposed by user code
        public void Dispose()
        {
            Dispose(true);

            // Take yourself off the Finalization queue to prevent finalization
            GC.SuppressFinalize(this); //To take yourself off the finalizer queue to prevent finalization code for this object from executing a second time
        }

        /// <summary>
        /// The Dispose method calls the protected Dispose method with a bool parameter set to true. 
        /// This indicates that the method is being called from the Dispose method and both managed and unmanaged resources should be disposed. 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }
    }
}
