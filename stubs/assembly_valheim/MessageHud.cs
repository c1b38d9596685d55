// Stand-in for Valheim's MessageHud: the on-screen messages, kept in the order they were shown.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    private static MessageHud _instance;

    // Every message shown, oldest first.
    public readonly List<MsgData> m_messages = new List<MsgData>();

    public static MessageHud instance
    {
        get { return _instance; }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(new MsgData { m_type = type, m_text = text, m_amount = amount, m_icon = icon });
    }
}
