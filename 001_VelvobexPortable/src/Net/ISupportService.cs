/*
 * Declares a chat service whose Connect is awaitable while Disconnect and SendMessage are not.
 * Incoming messages arrive through MessageReceived.
 */
using System;
using System.Threading.Tasks;


namespace Velvobex.Portable.Net
{
    public interface ISupportService
    {
        event EventHandler<ChatMessageEventArgs> MessageReceived;

        Task Connect();

        void Disconnect();

        void SendMessage(string message);
    }
}
