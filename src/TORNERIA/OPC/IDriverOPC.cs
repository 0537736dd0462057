/*
 * Dual COM interface of the OPC driver, grouped by DispId range: 1–5 server listing and
 * connection, 10–12 address-space browsing, 20–25 groups and items, 31 verbosity, 41–45
 * event-handler registration and 51–56 callback tests. Each Q method reports through an int return
 * value plus an out error string. Symbol.cs tests that int with ErrorHandler.Failed, so a negative
 * value signals failure. IDispatch clients reach members by these DispIds, so renumbering one
 * changes the contract.
 */
using OPCAutomation;
using TORNERIA.Base;
using System;
using System.Runtime.InteropServices;

namespace TORNERIA.OPC
{
    [Guid("36CFD195-4A4F-4CCE-BFA4-277CFE07B4BF")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDriverOPC : IBaseDriver
    {
        [DispId(1)]
        int QGetLocalServerList(out string error, out string[] serverlist);
        [DispId(2)]
        int QGetRemoteServerList(out string error, string remoteServer, out string[] serverlist);
        [DispId(3)]
        int QConnect(out string error, string serverType, string ip);
        [DispId(4)]
        int QDisconnect(out string error);
        [DispId(5)]
        int QGetOPCServer(out string error, out OPCServer server);

        [DispId(10)]
        int QBrowserGetBranches(out string error, string from, out string[] branches);
        [DispId(11)]
        int QBrowserGetSymbols(out string error, string from, out string[] symbols);
        [DispId(12)]
        int QBrowserGetAllSymbols(out string error, string from, out string[] symbols);

        [DispId(20)]
        int QCreateGroup(out string error, string groupName, out OPCGroup group);
        [DispId(21)]
        int QGetAllGroups(out string error, out string[] groups);
        /// <summary>
        /// Two ways to add an item, by group object or, in the 2 variant, by group name; both hand
        /// back the item's server handle through hItemServer.
        /// </summary>
        [DispId(22)]
        int QAddItemToGroup(out string error, OPCGroup group, string itemName, out int hItemServer);
        [DispId(23)]
        int QAddItemToGroup2(out string error, string groupName, string itemName, out int hItemServer);
        [DispId(24)]
        int QGetOPCItem(out string error, OPCGroup group, int hItemServer, out OPCItem item);
        [DispId(25)]
        int QGetOPCItem2(out string error, OPCGroup group, string itemName, out OPCItem item);

        /// <summary>
        /// The new modifier re-declares Verbosity here so it carries DispId 31 on this interface.
        /// </summary>
        [DispId(31)]
        new MessageBoxVerbosity Verbosity { get; set; }

        /// <summary>
        /// These take the same delegate types that DelegateHelperOPC builds from native function
        /// pointers.
        /// </summary>
        [DispId(41)]
        int QSetEventHandlerGroupRaw_DataChange(DIOPCGroupEvent_DataChangeEventHandler callback);
        [DispId(42)]
        int QSetEventHandlerGroupRaw_AsyncWriteComplete(DIOPCGroupEvent_AsyncWriteCompleteEventHandler callback);
        [DispId(43)]
        int QSetEventHandlerGroupRaw_AsyncReadComplete(DIOPCGroupEvent_AsyncReadCompleteEventHandler callback);
        [DispId(44)]
        int QSetEventHandlerGroupRaw_AsyncCancelComplete(DIOPCGroupEvent_AsyncCancelCompleteEventHandler callback);

        [DispId(45)]
        int QSetEventHandler_OpcDataChange(DelegateOpcDataChange callback);

        [DispId(51)]
        int TestGroupEventCallbackDelegate(DIOPCGroupEvent_AsyncCancelCompleteEventHandler callback);
        [DispId(52)]
        int TestCallbackDelegateBSTR(DelegateTesterBSTR callback);
        [DispId(53)]
        int TestCallbackDelegateVARIANT(DelegateTesterVARIANT callback);
        [DispId(54)]
        int TestCallbackDelegateVARIANT2(DelegateTesterVARIANT2 callback);
        [DispId(55)]
        int TestCallbackDelegateSystemArrayAsVariant(DelegateTesterSystemArrayAsVariant callback);
        [DispId(56)]
        int TestCallbackDelegateSystemArrayAsSafeArray(DelegateTesterSystemArrayAsSafeArray callback);
    }
}
