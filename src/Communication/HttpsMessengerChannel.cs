/*
 * Posts an agent message as a UTF-8 JSON body to the server URL, extended by a path chosen per
 * message type, and returns the response body as a string. The constructor sets the protocol name
 * before calling UpdateUrl, which fills serverUrl. Request failures are logged and rethrown, so a
 * caller gets a null result only when audit data arrives null.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Security.Authentication;
using Agent.Log;
using Newtonsoft.Json.Linq;
using Agent.Common;
using Agent.Constants;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Agent.Communication
{
    class HttpsMessengerChannel : WebMessengerChannel
    {
        public HttpsMessengerChannel()
        {
            this.ProtocolName = FapText.HTTPS;
            UpdateUrl();
        }

        /// <summary>
        /// Accepts the server certificate only when no SslPolicyErrors flag is set; any chain, name
        /// or availability error rejects the connection.
        /// </summary>
        private static bool OnValidateCertificate(object sender,
                                         X509Certificate certificate,
                                         X509Chain chain,
                                         SslPolicyErrors sslPolicyErrors)

        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        public override string SendMessage(AgentToServerMsgType msgType, string message)
        {
            string urlPath = msgUrlMap[msgType];
            string jsonResponse = null;
            // A null body is refused for audit data, which returns null without sending anything;
            // every other message type sends an empty JSON object, "{}", instead.
            if (message == null)
            {
                if (msgType == AgentToServerMsgType.SEND_AUDIT_DATA)
                {
                    Logger.Msgr.ErrorFormat("EXCEPTION :: HttpMessengerChannel.SendMessage : null data");
                    return jsonResponse;
                }
                else
                    message = new JObject().ToString();
            }

            try
            {
                string url = this.serverUrl;
                // A null path for the message type leaves the request going to the bare server
                // URL.
                if (urlPath != null)
                {
                    url += urlPath;
                }
                var request = WebRequest.Create(url);
                request.Method = "POST";
               
                // ContentLength must be the encoded byte count, not the string length: "é" is one
                // char but two UTF-8 bytes.
                byte[] byteArray = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = byteArray.Length;
                ((HttpWebRequest)request).CookieContainer = new CookieContainer();
                ((HttpWebRequest)request).CookieContainer.Add(new Uri(serverUrl), new Cookie("JSESSIONIDSSO", "ABCDEF"));
                UpdateHeader(request.Headers);
                // ServicePointManager settings are process-wide, so this callback and
                // Expect100Continue apply to every HTTP request in the process; both are set
                // before GetRequestStream opens the connection.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(OnValidateCertificate);
                
                 ServicePointManager.Expect100Continue = true;
                var dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                // GetResponse throws a WebException for error statuses, so only a successful
                // response body is read below.
                var response = (HttpWebResponse)request.GetResponse();
                Console.WriteLine(urlPath + ", Status : " + response.StatusDescription);

                dataStream = response.GetResponseStream();
                var reader = new StreamReader(dataStream);
                jsonResponse = reader.ReadToEnd();
                reader.Close();
                dataStream.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: HttpsMessengerChannel.SendMessage :\n{0}", ex);
                throw ex;
            }
            return jsonResponse;
        }
    }
}
