/*
 * Declares the dispatch event interface that CaSecurityCom names as its COM event source, so
 * clients can sink MyFirstEvent.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvedex.Security
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("93940340-27B3-434B-80EC-8E56C346C667")]
    public interface IComEvents
    {

        [DispId(1)]
        void MyFirstEvent(String args);
    }

}
