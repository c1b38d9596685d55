// Stand-in for Valheim's MessageHud: the on-screen messages, kept in the order they were shown.
using System.Collections.Generic;

public class MessageHud : Singleton<MessageHud>
{
    public enum MessageType
    {
        TopLeft = 1
    }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
    }

    // Every message shown, oldest first.
    public readonly List<MsgData> m_messages = new List<MsgData>();

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(new MsgData { m_type = type, m_text = text });
    }
}
