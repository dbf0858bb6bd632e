/*
 * Runs a forwarding thread, started by the static constructor, that repeatedly takes the next
 * batch of audit data from EventProcessor and sends it to the server through Messenger.Out.
 * Calling Initialize is enough to trigger the static constructor and so start the thread, which
 * never ends.
 */
using System;

using Agent.Common;
using Agent.Communication;
using Agent.Constants;
using Agent.Log;
using Agent.Reports.AuditReport;   

namespace Agent.ProcessMonitor
{
    public class EventForwarder
    {
        static EventForwarder()
        {
            try
            {
                System.Threading.Thread forwardThread = new System.Threading.Thread(EventForwarder.SendProcessedAuditData);
                forwardThread.Start();
            }
            catch (System.Exception ep)
            {
                Console.WriteLine(ep);
            }
        }

        public static void Initialize()
        {
            Console.WriteLine("EventForwarder Started...");
        }

       /// <summary>
       /// With no data it sleeps three seconds before asking again. If a send yields nothing and
       /// the channel has gone down, the batch is written back to a dump file so a later GetEvents
       /// call picks it up. Exceptions are printed and the loop goes straight on.
       /// </summary>
       public static void SendProcessedAuditData()
       {
           while (true)
           {
               try
               {
                   string data = EventProcessor.GetEvents();

                   if (data != null)
                   {
                       Console.WriteLine("-------------->");
                       string sendResponse = Messenger.Out.SendMessage(AgentToServerMsgType.SEND_AUDIT_DATA, data);
                       if (sendResponse == null && !Messenger.Out.IsChannelAlive)
                       {
                           Logger.Event.ErrorFormat("EXCEPTION :: Event data can't be sent to FapServer, dumping to file...");
                           EventProcessor.DumpEvent(data);
                       }
                   }
                   else
                       System.Threading.Thread.Sleep(3000);
               }
               catch (Exception e)
               {
                   Console.WriteLine("Exception in SendProcessedAuditData : " + e);
               }
           }
       }
       
    }
}
