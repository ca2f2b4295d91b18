/*
 * Declares the COM object-safety interface a host queries to read and set an object's safety
 * options.
 */
using System;
using System.Runtime.InteropServices;
namespace Talvedex.Security
{
    // http://msdn.microsoft.com/en-us/library/aa768301(v=vs.85).aspx
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig passes the HRESULT back as the int instead of raising an exception.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        /// <summary>
        /// CaSecurityCom returns E_FAIL when asked to enable any option other than untrusted data.
        /// </summary>
        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
