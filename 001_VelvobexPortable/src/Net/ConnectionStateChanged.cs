/*
 * Defines three EventArgs payloads: a connection state transition holding the old and new values,
 * a chat message carrying a sender identifier, name, script flag and text, and a header dictionary
 * supplied before a request. Every value is a public settable property with no validation, so
 * handlers can change them after construction.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Net
{
    public class ConnectionStateChanged : EventArgs
    {
        public ConnectionState OldState
        {
            get;
            set;
        }
        public ConnectionState NewState
        {
            get;
            set;
        }
        /// <summary>
        /// Both states are stored as given, and nothing checks that they differ.
        /// </summary>
        public ConnectionStateChanged(ConnectionState oldState, ConnectionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
    public class ChatMessageEventArgs : EventArgs
    {
        public Guid Identifier
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public bool IsScript
        {
            get;
            set;
        }
        public string Message
        {
            get;
            set;
        }

        public ChatMessageEventArgs(Guid identifier, string name, bool isScript, string message)
        {
            Identifier = identifier;
            Name = name;
            IsScript = isScript;
            Message = message;
        }
    }
    public class OnBeforeRequestEventArgs : EventArgs
    {
        /// <summary>
        /// No constructor sets this, so it stays null until a caller assigns a dictionary.
        /// </summary>
        public IDictionary<string, string> Headers
        {
            get;
            set;
        }
    }
}
