// Stand-in for Valheim's Chat, Console, TextInput, Menu and Minimap: whether each window has the keyboard.
public class Chat : Singleton<Chat>
{
    public bool m_hasFocus;

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public class Console : Singleton<Console>
{
    public bool m_visible;

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class TextInput : Singleton<TextInput>
{
    public bool m_visible;

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class Menu : Singleton<Menu>
{
    public bool m_visible;

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class Minimap : Singleton<Minimap>
{
    // Set while a map pin's name is being typed.
    public bool m_wasFocused;

    public static bool InTextInput()
    {
        return instance != null && instance.m_wasFocused;
    }
}
