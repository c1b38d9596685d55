// Stand-in for the static instance that Valheim's managers and windows each keep: the one awoken last, until it is destroyed.
using UnityEngine;

public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    private static T _instance;

    public static T instance
    {
        get { return _instance; }
    }

    protected virtual void Awake()
    {
        _instance = (T)this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
