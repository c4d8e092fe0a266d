/*
 * Creates one ScriptableObject instance of T on the first read of singleton and returns that
 * instance from then on.
 */
using UnityEngine;

public abstract class Singleton<T> : ScriptableObject
    where T : ScriptableObject
{
    static T _singleton;

    public static T singleton
    {
        get
        {
            if (_singleton == null)
            {
                _singleton = ScriptableObject.CreateInstance<T>();
            }

            return _singleton;
        }
    }
}
