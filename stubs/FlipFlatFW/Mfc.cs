// Stand-ins for the MFC, ATL and Windows types of the host, and the camera plug-in interface's enums.
// Module1 uses them only as pointer targets, so each is an empty struct.
internal struct CWinApp { }
internal struct CWinThread { }
internal struct CWnd { }
internal struct CDocument { }
internal struct CCmdTarget { }
internal struct CObject { }
internal struct CException { }
internal struct CArchive { }
internal struct CDumpContext { }
internal struct CRuntimeClass { }
internal struct CPtrArray { }
internal struct CPersistor { }
internal struct CTypeLibCache { }
internal struct tagMSG { }
internal struct HINSTANCE__ { }
internal struct _GUID { }
internal struct _EXCEPTION_POINTERS { }
internal struct IUnknown { }
internal struct ITypeLib { }
internal struct IConnectionPoint { }
internal struct AFX_EVENTSINKMAP { }
internal struct AFX_INTERFACEMAP { }
internal struct AFX_CONNECTIONMAP { }
internal struct AFX_DISPMAP { }
internal struct AFX_OLECMDMAP { }
internal struct AFX_CMDHANDLERINFO { }
internal struct AFX_MSGMAP { }
internal struct AFX_MODULE_STATE { }
internal struct AFX_MAINTAIN_STATE2 { }

internal enum CoolerState { }
internal enum CameraState { }

namespace ATL
{
    internal struct u { }
    internal struct y { }
}
