// Stand-in for Valheim's DamageText: floating damage numbers, sent as a package and added as world texts.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DamageText : Singleton<DamageText>
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune
    }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public TextType m_type;
        public string m_text;
        public bool m_mySelf;
    }

    public float m_maxTextDistance = 30f;

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType text = TextType.Normal;
        if (type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant) text = TextType.Resistant;
        else if (type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak) text = TextType.Weak;
        else if (type == HitData.DamageModifier.Immune) text = TextType.Immune;
        ShowText(text, pos, dmg.ToString("0.#", CultureInfo.InvariantCulture), player);
    }

    // The game sends this to every peer; here it reaches this peer only.
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(pos);
        pkg.Write(text);
        pkg.Write(player);
        pkg.SetPos(0);
        RPC_DamageText(ZNet.GetUID(), pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DamageText(long sender, ZPackage pkg)
    {
        TextType type = (TextType)pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        string text = pkg.ReadString();
        bool mySelf = pkg.ReadBool();
        GameCamera camera = GameCamera.instance;
        float distance = camera != null ? Vector3.Distance(camera.transform.position, pos) : 0f;
        if (distance > m_maxTextDistance) return;
        AddInworldText(type, pos, distance, text, mySelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        // Texts are only stored in this stub: nothing builds a visible text, and none is ever
        // removed, unlike the game, which shows each text and drops it after a set time.
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_type = type, m_text = text, m_mySelf = mySelf });
    }
}
