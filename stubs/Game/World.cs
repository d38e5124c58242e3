// Stand-in for the game's HUD, chat, console, network views and world pieces (global namespace).
using UnityEngine;

/// <summary>A message stays on screen for a while; showing the same text again meanwhile keeps it up rather than showing it twice.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private const float ShowTime = 2f;
    public static MessageHud instance = null!;
    private string m_shownText = string.Empty;
    private float m_hideTime = float.NegativeInfinity;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        if (text != m_shownText || Time.time > m_hideTime)
        {
            System.Console.WriteLine((type == MessageType.Center ? "center: " : "message: ") + text);
        }
        m_shownText = text;
        m_hideTime = Time.time + ShowTime;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance = null!;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static Console instance = null!;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>This peer is the only one, so it owns every view unless told otherwise.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;

    public bool IsValid() => true;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
}

/// <summary>A flying projectile; its body carries it.</summary>
public class Projectile : MonoBehaviour
{
}

/// <summary>Clears the mist within its range.</summary>
public class Demister : MonoBehaviour
{
    public float m_range = 6f;
}
