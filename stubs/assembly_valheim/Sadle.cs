// Stand-in for Valheim's Sadle and IDoodadController: a saddle the player controls a tamed creature through.
using UnityEngine;

public interface IDoodadController
{
}

public class Sadle : MonoBehaviour, IDoodadController
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public Character GetCharacter()
    {
        return m_character;
    }
}
