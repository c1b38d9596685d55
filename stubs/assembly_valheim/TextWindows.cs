// Stand-in for Valheim's Chat, Console, TextInput, Menu and Minimap: whether each window has the keyboard.
using UnityEngine;

public class Chat : MonoBehaviour
{
    private static Chat _instance;

    public bool m_hasFocus;

    public static Chat instance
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

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public class Console : MonoBehaviour
{
    private static Console _instance;

    public bool m_visible;

    public static Console instance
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

    public static bool IsVisible()
    {
        return _instance != null && _instance.m_visible;
    }
}

public class TextInput : MonoBehaviour
{
    private static TextInput _instance;

    public bool m_visible;

    public static TextInput instance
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

    public static bool IsVisible()
    {
        return _instance != null && _instance.m_visible;
    }
}

public class Menu : MonoBehaviour
{
    private static Menu _instance;

    public bool m_visible;

    public static Menu instance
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

    public static bool IsVisible()
    {
        return _instance != null && _instance.m_visible;
    }
}

public class Minimap : MonoBehaviour
{
    private static Minimap _instance;

    // Set while a map pin's name is being typed.
    public bool m_wasFocused;

    public static Minimap instance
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

    public static bool InTextInput()
    {
        return _instance != null && _instance.m_wasFocused;
    }
}
