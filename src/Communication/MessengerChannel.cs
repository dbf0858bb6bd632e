using Agent.Constants;

namespace Agent.Communication
{
    abstract class MessengerChannel
    {
        public string ProtocolName { get; protected set; }

        // gives the server's answer; throws when the server can't be reached
        public abstract string SendMessage(AgentToServerMsgType msgType, string message);
    }
}
