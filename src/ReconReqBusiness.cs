/*
 * Answers reconstruction commands that arrive over the bus. Each handler, marked with a command
 * name in MessageKey, parses the request payload as msgDataServerRq. It then builds a
 * msgDataServerRsp carrying the request's Token and Status false, forces a garbage collection, and
 * broadcasts the event whose name shares the command's stem under this node's name. The MPH
 * handlers and the Tomo handlers, whose keys use the PH prefix, follow the same steps and differ
 * only in the event they send. NovelReconManager.AutoRegister creates an instance at startup. The
 * INovelBusNodeNotify callbacks at the end take no action beyond parsing in OnReceiveMessage.
 */
using System;
using Google.Protobuf;
using NovelBusInterface;
using NovelBusMessageDefine;
using NovelLogManagement;
using Dicom;
using NovelHelper;
using Utils2020;
using NovelDicomHelper;
using System.Runtime.Serialization.Formatters.Binary;
using NovelMedicalPlatformConfigNS;

namespace NovelReconManagerBus
{
    /// <summary>
    /// Each handler below pairs a command key with the event of the same stem, e.g.
    /// ReconServer_MPH_InitRecon_Command is answered with ReconServer_MPH_InitRecon_Event.
    /// </summary>
    [MessageType]
    class ReconReqBusiness : BaseBusiness, INovelBusNodeNotify
    {
        #region construction
        /// <summary>
        /// Parameterless, so Activator.CreateInstance in AutoRegister can build it.
        /// </summary>
        public ReconReqBusiness()
        {

        }
        #endregion


        #region Event processing function

        #region about MPHRecon

        [MessageKey("ReconServer_MPH_InitRecon_Command")]
        public void OnRevInitMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            // ParseFrom throws on a malformed payload; nothing here catches it, so no event is
            // broadcast in that case.
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            // Copying the Token lets the receiver match this event to the command it answers.
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            // Every handler in this file replies with Status false and calls no reconstruction
            // helper.
            MsgDataServerRsp.Status = false;

            // A full blocking collection runs on each command before the reply goes out.
            GC.Collect();
            // The reply is broadcast rather than sent to one node, with this node's name as
            // sender.
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_InitRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Start command, answered with the MPH start event after the same parse, Token copy,
        /// collection and broadcast.
        /// </summary>
        [MessageKey("ReconServer_MPH_StartRecon_Command")]
        public void OnRevStartMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_StartRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Stop command, answered with the MPH stop event; the Token is the only request field
        /// used.
        /// </summary>
        [MessageKey("ReconServer_MPH_StopRecon_Command")]
        public void OnRevStopMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_StopRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Pause command, answered with the MPH pause event.
        /// </summary>
        [MessageKey("ReconServer_MPH_PauseRecon_Command")]
        public void OnRevPauseMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_PauseRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Continue command, answered with the MPH continue event.
        /// </summary>
        [MessageKey("ReconServer_MPH_ContinueRecon_Command")]
        public void OnRevContinueMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_ContinueRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }


        /// <summary>
        /// Engine-info query; the reply carries only the Token and Status false, no engine details.
        /// </summary>
        [MessageKey("ReconServer_MPH_Query_ReconEngineInfo_Command")]
        public void OnRevQueryMPHReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_MPH_Query_ReconEngineInfo_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }
        #endregion  //end about MPHRecon

        #region about TomoRecon

        /// <summary>
        /// Tomo handlers listen on the PH-prefixed keys and answer with PH-prefixed events, using
        /// the same steps as the MPH handlers.
        /// </summary>
        [MessageKey("ReconServer_PH_InitRecon_Command")]
        public void OnRevInitTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_InitRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Tomo start command, answered with ReconServer_PH_StartRecon_Event.
        /// </summary>
        [MessageKey("ReconServer_PH_StartRecon_Command")]
        public void OnRevStartTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_StartRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Tomo stop command, answered with ReconServer_PH_StopRecon_Event.
        /// </summary>
        [MessageKey("ReconServer_PH_StopRecon_Command")]
        public void OnRevStopTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_StopRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Tomo pause command, answered with ReconServer_PH_PauseRecon_Event.
        /// </summary>
        [MessageKey("ReconServer_PH_PauseRecon_Command")]
        public void OnRevPauseTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_PauseRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }

        /// <summary>
        /// Tomo continue command, answered with ReconServer_PH_ContinueRecon_Event.
        /// </summary>
        [MessageKey("ReconServer_PH_ContinueRecon_Command")]
        public void OnRevContinueTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_ContinueRecon_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }


        /// <summary>
        /// Tomo engine-info query; as with the MPH query, only the Token and Status false are
        /// returned.
        /// </summary>
        [MessageKey("ReconServer_PH_Query_ReconEngineInfo_Command")]
        public void OnRevQueryTomoReconRqMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgDataServerRq MsgDataServerRq = msgDataServerRq.Parser.ParseFrom(busMessage.pData);
            msgDataServerRsp MsgDataServerRsp = new msgDataServerRsp();
            MsgDataServerRsp.Token = MsgDataServerRq.Token;
            MsgDataServerRsp.Status = false;

            GC.Collect();
            BusNode.BroadcastMessage(BusMessageType.ReconServer_PH_Query_ReconEngineInfo_Event, BusNode.BusNodeName, MsgDataServerRsp.ToByteArray());
        }
        #endregion  //end about TomoRecon



        #region 自动加入Bus节点时，系统提供消息响应函数
        //接收Bus消息
        public void OnReceiveMessage(INovelBusNode BusNode, BusMessage message)
        {
            // ParseFrom throws on a payload that is not a valid CommonCommandReply; after parsing,
            // no result value, 0 or otherwise, leads to any action.
            CommonCommandReply rev = CommonCommandReply.Parser.ParseFrom(message.pData);
            if (null != rev)
            {
                if (0 == rev.NResult)
                {

                }
            }
        }

        //接收数据更新消息
        public void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID)
        {
        }

        /// <summary>
        /// This and the remaining notification callbacks have empty bodies, so these notifications
        /// are accepted and ignored.
        /// </summary>
        public void OnOtherBusNodeRegistNotify(INovelBusNode busNode, String sOtherBusNodeName)
        {
        }

        public void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, String sOtherBusNodeName)
        {
        }

        public void OnReceiveData(INovelBusNode busNode, string sDataID, Byte[] pData, int nDataLen)
        {
        }

        public void OnRegistResult(INovelBusNode busNode, bool bSuccess, String strErrorInfo)
        {
        }

        public void OnUnregistNotify(INovelBusNode busNode)
        {
        }
        #endregion
        #endregion
    }
}
