// Stand-in for Valheim's UIInputHandler: a UI element's click callbacks.
using System;
using UnityEngine;

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
}
