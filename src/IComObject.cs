/*
 * Defines the COM interface that CaSecurityCom implements; each Sign method signs with the sender
 * certificate, encrypts for the receiver, and returns gzipped Base64 XML.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvedex.Security
{
    [ComVisible(true), Guid("FE667A0B-EAFA-4545-8015-51657765502D")]
    public interface IComObject
    {
        /// <summary>
        /// Reads the file from disk first and wraps its gzipped Base64 bytes in a zipdata element.
        /// </summary>
        [DispId(268435457)]
        String SignEncryptXmlFile(string xmlfile, string sender_serial, string receive_serial);
        [DispId(268435458)]
        String SignEncryptXmlData(string xmldata, string sender_serial, string receive_serial);
        [DispId(268435459)]
        String SignEncryptXmlWs(string xmldata, string sender_serial, string receive_serial);
        [DispId(268435460)]
        void Dispose();
    }
}
