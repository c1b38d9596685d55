// Stand-in for Valheim's LightFlicker and LightLod: they drive a light from the intensity and range it started with.
using System;
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;

    private Light m_light;
    private float m_baseIntensity;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }

    private void Update()
    {
        if (m_light == null) return;
        m_light.intensity = m_baseIntensity * (1f + m_flickerIntensity * (float)Math.Sin(Time.time * m_flickerSpeed));
    }
}

public class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;

    private Light m_light;
    private float m_baseRange;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseRange = m_light.range;
    }

    // Beyond m_lightDistance from the camera the light reaches nothing.
    private void Update()
    {
        if (m_light == null) return;
        GameCamera camera = GameCamera.instance;
        float distance = camera != null ? Vector3.Distance(camera.transform.position, transform.position) : 0f;
        m_light.range = distance > m_lightDistance ? 0f : m_baseRange;
    }
}
