// Stand-in for the WebJams online service client (the service can't be reached here): it never connects.
using System;

namespace WebJams
{
    public class WebJamsClient
    {
        public WebJamsClient(Uri baseUrl) { BaseUrl = baseUrl; }

        public Uri BaseUrl { get; }
        public bool IsConnected { get { return false; } }

        /// <summary>Joins a session on the service: always refused, the service is not available.</summary>
        public void connect(string sessionId, string password, bool validateCloseLocation)
        {
            throw new InvalidOperationException("Not connected: the WebJams service at " + BaseUrl + " is not available.");
        }

        public void disconnect() { }
    }
}
