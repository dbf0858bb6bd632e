using System;
using Agent.Common;
using Agent.Constants;
using Agent.Log;
using Agent.Schedule;

namespace Agent.Communication
{
    // The agent's way out to the FAP server, through the channel of the preferred protocol
    class Messenger
    {
        private static volatile Messenger outInstance;
        private static object syncRoot = new Object();

        private volatile MessengerChannel channel;
        private volatile bool isChannelAlive = true;

        private Messenger() { }

        public static Messenger Out
        {
            get
            {
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new Messenger();
                        }
                    }
                }
                return outInstance;
            }
        }

        public MessengerChannelType PrefChannelType
        {
            get
            {
                string protocol = FapDataStore.Get(RegText.KEY_FAP_SERVER_PROT_IN);
                if (FapText.HTTPS.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                {
                    return MessengerChannelType.HTTPS;
                }
                if (FapText.RPC.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                {
                    return MessengerChannelType.RPC;
                }
                return MessengerChannelType.HTTP;
            }
        }

        public bool IsChannelAlive
        {
            get { return isChannelAlive; }
        }

        public bool IsHttpAlive
        {
            get { return IsAlive(MessengerChannelType.HTTP); }
        }

        public bool IsHttpsAlive
        {
            get { return IsAlive(MessengerChannelType.HTTPS); }
        }

        private static MessengerChannel CreateChannel(MessengerChannelType type)
        {
            if (type == MessengerChannelType.HTTPS)
            {
                return new HttpsMessengerChannel();
            }
            if (type == MessengerChannelType.RPC)
            {
                return new RpcMessengerChannel();
            }
            return new WebMessengerChannel();
        }

        private static bool IsAlive(MessengerChannelType type)
        {
            try
            {
                CreateChannel(type).SendMessage(AgentToServerMsgType.UPDATE_HTTPCOMMUNICATION, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetChannel(MessengerChannelType type)
        {
            channel = CreateChannel(type);
            isChannelAlive = true;
            Logger.Msgr.InfoFormat("Messenger channel SET to {0}", channel.ProtocolName);
        }

        public string SendMessage(AgentToServerMsgType msgType, string message)
        {
            try
            {
                if (channel == null)
                {
                    SetChannel(PrefChannelType);
                }
                return channel.SendMessage(msgType, message);
            }
            catch (Exception e)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: Messenger.SendMessage {0} : {1}", msgType, e.Message);
                isChannelAlive = false;
                ScheduleAliveCheck();
                return null;
            }
        }

        private static void ScheduleAliveCheck()
        {
            lock (syncRoot)
            {
                if (ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK) == ScheduleTaskState.DO_NOT_EXIST)
                {
                    ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "FapServerAliveCheckTask", 1, new FsAliveCheckTaskCb());
                }
            }
        }
    }
}
