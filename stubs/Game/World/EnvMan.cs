// Stands in for the game's EnvMan and EnvSetup (weather and time of day; plain stand-ins, not the real thing): the day fraction
// follows the network time over m_dayLengthSec (or m_debugTime when m_debugTimeOfDay is set); the current environment is applied
// through SetEnv every frame.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "Clear";
    public bool m_default;
    public bool m_isWet;
    public bool m_alwaysDark;
    public float m_fogDensity = 0.01f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear", m_default = true } };

    private EnvSetup m_currentEnv;
    private string m_forceEnv = "";

    public void Awake()
    {
        instance = this;
        if (m_dirLight == null)
        {
            var sun = new GameObject("Directional Light");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
            m_dirLight.type = LightType.Directional;
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        EnvSetup env = GetEnv(m_forceEnv);
        SetEnv(env, Time.deltaTime);
        m_dirLight.transform.rotation = Quaternion.LookRotation(GetSunDirection());
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    /// <summary>
    /// In this stub dt is ignored and a new environment replaces the old one at once, where the
    /// game blends between environments over a transition; only fog density and sun intensity are
    /// set here.
    /// </summary>
    public void SetEnv(EnvSetup env, float dt)
    {
        m_currentEnv = env;
        RenderSettings.fogDensity = env.m_fogDensity;
        m_dirLight.intensity = IsDay() ? 1f : 0.1f;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return m_debugTime;
        }
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(((time / m_dayLengthSec) + 0.3) % 1.0);
    }

    // The world day: whole day lengths of network time, the same for every peer; it turns at midnight (day fraction 0).
    public int GetCurrentDay()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (int)((time / m_dayLengthSec) + 0.3);
    }

    public Vector3 GetSunDirection()
    {
        float elevation = (GetDayFraction() - 0.25f) * 2f * Mathf.PI;
        return -new Vector3(Mathf.Cos(elevation), Mathf.Sin(elevation), 0f);
    }

    public static bool IsDay()
    {
        float f = instance != null ? instance.GetDayFraction() : 0.5f;
        return f >= 0.25f && f <= 0.75f;
    }

    public static bool IsNight()
    {
        return !IsDay();
    }

    public static bool IsWet()
    {
        return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    }

    /// <summary>
    /// An unknown or empty forced name falls back to the first entry marked default, then to entry
    /// 0, whereas the game picks weather per biome when nothing is forced.
    /// </summary>
    private EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_name == name)
            {
                return env;
            }
        }
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_default)
            {
                return env;
            }
        }
        return m_environments[0];
    }
}
