/*
 * Provides two singleton patterns. The first is a plain class created on first access through its
 * parameterless constructor. The second is a Unity component whose first awakened instance becomes
 * the shared one, while later active duplicates are disabled and destroyed.
 */
using System;
using UnityEngine;

// public variable
// class SingletonClass : Singleton<SingletonClass> {}
// SingletonClass.Instance.method(); usage.

// base class Singleton
public class Singleton<T>
{
    private static T _instance;

    /// <summary>
    /// Initializes the instance.
    /// </summary>
    /// <returns>The instance.</returns>
    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                // Activator needs a public parameterless constructor on T, otherwise this throws.
                _instance = (T)Activator.CreateInstance(typeof(T));
            }

            return _instance;
        }
    }
}

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour

{
    private static T _instance;
    private static bool slowSearch = true;

    public virtual bool DontDestroy()
    {
        return true;
    }

    /// <summary>
    /// Gets the instance.
    /// </summary>
    /// <returns>The instance.</returns>

    public static T Instance
    {
        get
        {
            // The scene is searched only once. If nothing was found then, later reads return null
            // until an instance runs Awake.
            if (_instance == null && slowSearch)
            {
                _instance = FindObjectOfType<T>();
                slowSearch = false;
            }
            return _instance;
        }
    }

    void Awake()
    {
        if (_instance == null || _instance == this)
        {
            _instance = gameObject.GetComponent<T>();
            if (DontDestroy())
            {
                DontDestroyOnLoad(gameObject);
            }
            // Subclasses put their setup in OnAwake, because this Awake is private and runs it
            // only for the instance that is kept.
            OnAwake();
        }
        else if (_instance != this)
        {
            if (gameObject.activeInHierarchy)
            {
                gameObject.SetActive(false);
                Debug.Log("Another instance found for singletons. Destroying new one...");
                Destroy(gameObject);
            }
        }
    }

    public virtual void OnAwake()
    {
    }
}
