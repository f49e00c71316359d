/*
 * Wraps any payload object in an envelope tagged by MsgType. ToServerMessage also carries a
 * HostID, while ToClientMessage carries only type and content. MsgType can be set only through a
 * constructor, but Content also has a public setter.
 */
using System;

namespace rallavio.unitman.message
{
    [Serializable]
    public abstract class UnitmanMessage
    {
        public UnitmanMessages MsgType { get; protected set; }
        public object Content { get; set; }

        protected UnitmanMessage() { }
    }
        
    [Serializable]
    public class ToServerMessage : UnitmanMessage
    {
        public HostID Host { get; set; }

        public ToServerMessage(UnitmanMessages type_, object content_, HostID host_)
        { this.MsgType = type_; this.Content = content_; this.Host = host_; }
    }

    [Serializable]
    public class ToClientMessage : UnitmanMessage
    {
        public ToClientMessage(UnitmanMessages type_, object content_)
        { this.MsgType = type_; this.Content = content_; }
    }
}
