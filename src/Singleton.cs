using UnityEngine;

public abstract class Singleton<T> : ScriptableObject
    where T : ScriptableObject
{
    T _singleton;

    public T singleton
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
