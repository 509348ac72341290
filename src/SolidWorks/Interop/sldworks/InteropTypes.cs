/*
 * Declares locally the few SOLIDWORKS COM types the add-in uses. TypeIdentifier makes the runtime
 * treat each one as equivalent to the type with the same GUID and name. ISldWorks and
 * ITaskpaneView are IDispatch interfaces called by DispId, so each DispId must match its member
 * and declaration order does not matter. ISwAddin derives from IUnknown and is called by vtable
 * slot, so the order of its methods matters. TaskpaneView combines the view's methods with its
 * event interface, so an add-in can subscribe to TaskPaneActivateNotify on the object it gets
 * back.
 */
using System;
using System.Runtime.InteropServices;
namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// Returns int to match the return type of TaskPaneActivateNotify.
    /// </summary>
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DTaskpaneViewEvents_TaskPaneActivateNotifyEventHandler")]
    public delegate int DTaskpaneViewEvents_TaskPaneActivateNotifyEventHandler();

    [ComImport]
    [Guid("83A33D22-27C5-11CE-BFD4-00400513BB57")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface ISldWorks
    {
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string RevisionNumber();

        /// <summary>
        /// Both string arguments are marshalled as BSTR.
        /// </summary>
        [DispId(219)]
        [return: MarshalAs(UnmanagedType.Interface)]
        TaskpaneView CreateTaskpaneView2(
            [In, MarshalAs(UnmanagedType.BStr)] string Bitmap,
            [In, MarshalAs(UnmanagedType.BStr)] string ToolTip);

        [DispId(232)]
        bool TaskPaneIsPinned { get; [param: In] set; }

        /// <summary>
        /// UnmanagedType.Struct on an object parameter marshals the image list as a VARIANT.
        /// </summary>
        [DispId(318)]
        [return: MarshalAs(UnmanagedType.Interface)]
        TaskpaneView CreateTaskpaneView3(
            [In, MarshalAs(UnmanagedType.Struct)] object ImageList,
            [In, MarshalAs(UnmanagedType.BStr)] string ToolTip);
    }

    [ComImport]
    [Guid("EDBBA0E9-B701-419E-A4AE-3409DBF12D40")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface ITaskpaneView
    {
        [DispId(7)]
        bool DeleteView();

        /// <summary>
        /// Takes the window handle as a 64-bit integer, for example an IntPtr converted with
        /// ToInt64.
        /// </summary>
        [DispId(13)]
        bool DisplayWindowFromHandlex64([In] long WindowHandle);
    }

    /// <summary>
    /// The Task Pane view's event source, a dispinterface: SOLIDWORKS calls it by DispId.
    /// </summary>
    [ComImport]
    [Guid("D78003D7-378A-46D5-93B3-BCD8ABC9D34B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface DTaskpaneViewEvents
    {
        [DispId(1)]
        int TaskPaneActivateNotify();
    }

    /// <summary>
    /// Has no GUID of its own, so equivalence is matched by the scope GUID and this full type name.
    /// </summary>
    [TypeIdentifier("83A33D31-27C5-11CE-BFD4-00400513BB57", "SolidWorks.Interop.sldworks.DTaskpaneViewEvents_Event")]
    public interface DTaskpaneViewEvents_Event
    {
        event DTaskpaneViewEvents_TaskPaneActivateNotifyEventHandler TaskPaneActivateNotify;
    }

    /// <summary>
    /// The coclass interface SOLIDWORKS hands back for a Task Pane tab: the view's methods plus its
    /// events.
    /// </summary>
    [ComImport]
    [Guid("EDBBA0E9-B701-419E-A4AE-3409DBF12D40")]
    [TypeIdentifier]
    public interface TaskpaneView : ITaskpaneView, DTaskpaneViewEvents_Event
    {
    }
}
namespace SolidWorks.Interop.swpublished
{
    [ComImport]
    [Guid("DA306A0D-EAC5-4406-8610-B1DA805D9270")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface ISwAddin
    {
        /// <summary>
        /// SOLIDWORKS passes the application as an IDispatch object together with an integer
        /// cookie.
        /// </summary>
        bool ConnectToSW([In, MarshalAs(UnmanagedType.IDispatch)] object ThisSW, [In] int Cookie);
        bool DisconnectFromSW();
    }
}
