using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls pools of objects.
/// </summary>
public class ObjectPool : MonoBehaviour
{
	/// <summary>
	/// When true, every get, free and pool creation is logged.
	/// </summary>
	static bool debugging = false;
	
	/// <summary>
	/// The delay in seconds between checking if objects should be freed.
	/// </summary>
	const float freeInterval = 0.5f;
	
	/// <summary>
	/// The instance.
	/// </summary>
	private static ObjectPool _instance;
	
	/// <summary>
	/// Information used to create pools.
	/// </summary>
	public PoolInfo[] poolInfo;
	
	/// <summary>
	/// Gets the instance.
	/// </summary>
	/// <value>The instance.</value>
	public static ObjectPool Instance
	{
		get
		{
			if (_instance == null)
			{
				// Found in the scene on first use; with no ObjectPool present this stays null and
				// the static calls throw.
				_instance = GameObject.FindObjectOfType<ObjectPool>();
			}
			
			return _instance;
		}
	}

    /// <summary>
    /// Lookup objects and their pool.
    /// </summary>
    private Dictionary<GameObject, Queue<GameObject>> poolLookup;

    /// <summary>
    /// Lookup objects and their prefab.
    /// </summary>
    private Dictionary<GameObject, GameObject> activeObjects;

    /// <summary>
    /// Prefabs to delay for a specified amount of time.
    /// </summary>
    private Dictionary<GameObject, System.Collections.IEnumerator> delayedObjects;

    /// <summary>
    /// Init this instance.
    /// </summary>
    public void Awake()
	{
		// Must exist before CreatePool runs in the loop below.
		poolLookup        = new Dictionary<GameObject, Queue<GameObject>>();
		delayedObjects    = new Dictionary<GameObject, IEnumerator>();
		
		// create starting pool
		for (var i = 0; i < poolInfo.Length; ++i)
		{
			// CreatePool skips a prefab that already has a pool, so a repeated entry keeps its
			// first preload count.
			CreatePool(poolInfo[i].prefab, poolInfo[i].preload);
		}
		
		// find acitve 
		activeObjects = new Dictionary<GameObject, GameObject>();
	}

    /// <summary>
    /// Adds the pool.
    /// </summary>
    /// <param name="prefab">Prefab.</param>
    /// <param name="preload">Preload amount.</param>
    public static void AddPool(GameObject prefab, int preload)
    {
        Instance.CreatePool(prefab, preload);
    }

    public static GameObject GetObject(GameObject prefab, Vector3 position, Quaternion rotation) {
        if (Instance.poolLookup.ContainsKey(prefab)) {
            GameObject gameObjectInstance = null;

            var pool = Instance.poolLookup[prefab];
            if (pool.Count > 0) {
                gameObjectInstance = pool.Dequeue();
                // Detaching first makes the local position and rotation equal world values.
                gameObjectInstance.transform.SetParent(null);
                gameObjectInstance.transform.localPosition = position;
                gameObjectInstance.transform.localRotation = rotation;
                gameObjectInstance.SetActive(true);

                // Recycle runs on both reused and newly created instances so that both start from
                // the same state.
                foreach (var behavior in gameObjectInstance.GetComponents<MonoBehaviour>()) {
                    if (behavior is IPoolable)
                        ((IPoolable)behavior).Recycle();
                }

                Instance.activeObjects.Add(gameObjectInstance, prefab);

                if (debugging) {
                    Debug.Log("Instantiated " + prefab.name + "; " + pool.Count + " free, " + Instance.activeObjects.Count + " active");
                }

                return gameObjectInstance;
            }

            // An empty pool grows by instantiating; the new object goes back to the pool when
            // freed.
            gameObjectInstance = Instantiate(prefab, position, rotation);
            foreach (var behavior in gameObjectInstance.GetComponents<MonoBehaviour>()) {
                if (behavior is IPoolable)
                    ((IPoolable)behavior).Recycle();
            }

            Instance.activeObjects.Add(gameObjectInstance, prefab);

            if (debugging) {
                Debug.Log("POOL EMPTY, instantiated " + prefab.name + "; " + Instance.activeObjects.Count + " active");
            }

            return gameObjectInstance;
        }

        Debug.Log("BUG: " + prefab + " is not pooled!");
        // Unpooled prefabs are not tracked, so freeing them later destroys them.
        return Instantiate(prefab, position, rotation);
    }

    public static GameObject GetObject(GameObject prefab) {
        return GetObject(prefab, Vector3.zero, Quaternion.identity);
    }

    public static GameObject GetObject(GameObject prefab, Vector3 position) {
        return GetObject(prefab, position, Quaternion.identity);
    }

    /// <summary>
    /// Gets the object.
    /// </summary>
    /// <returns>The object.</returns>
    /// <param name="prefab">Prefab.</param>
    public static GameObject GetObject(string prefabName, Vector3 position, Quaternion rotation)
    {
        // Linear scan by name; the first prefab with a matching name is used, and null is returned
        // if none matches.
        foreach (var prefab in Instance.poolLookup.Keys)
        {
            if (prefab.name == prefabName)
            {
                return GetObject(prefab, position, rotation);
            }
        }

        Debug.Log("BUG: prefab name " + prefabName + " not found in pool");

        return null;
    }

    /// <summary>
    /// Frees the object.
    /// </summary>
    /// <param name="obj">Object.</param>
    public static void FreeObject(GameObject obj)
    {
        Instance.DoFreeObject(obj);
    }

    /// <summary>
    /// Frees the object.
    /// </summary>
    /// <param name="obj">Object.</param>
    /// <param name="delay">Delay.</param>
    public static void FreeObject(GameObject obj, float delay)
    {
        if (debugging)
        {
            Debug.Log("FreeObject " + obj.name + " " + obj.GetInstanceID() + " " + delay);
        }

        // An object may have only one pending delayed free; a second call before it ends replaces
        // the first.
        if (Instance.activeObjects.ContainsKey(obj))
        {
            if (Instance.delayedObjects.ContainsKey(obj))
            {
                Instance.StopCoroutine(Instance.delayedObjects[obj]);
            }
            var co = Instance.DelayedFree(obj, delay);
            Instance.StartCoroutine(co);
            Instance.delayedObjects[obj] = co;
        }
        else
        {
            Debug.Log("BUG: " + obj.name + " not found in object pools, destroying");
            // Untracked objects are destroyed after the same delay.
            Destroy(obj, delay);
        }
    }

    /// <summary>
    /// Creates a pool.
    /// </summary>
    /// <param name="prefab">Prefab.</param>
    /// <param name="preload">Precreate objects.</param>
    void CreatePool(GameObject prefab, int preload)
	{
		if (Instance.poolLookup.ContainsKey(prefab))
		{
			return;
		}
		
		var pool = new Queue<GameObject>();
		
		// precreate objects
		for (int i = 0; i < preload; ++i)
		{
			// Preloaded copies sit inactive under the pool; a preload of zero or less leaves the
			// queue empty.
			var instance = Instantiate(prefab);
			instance.transform.SetParent(this.transform);
			instance.SetActive(false);
			pool.Enqueue(instance);
		}
		
		poolLookup.Add(prefab, pool);
		
		if (debugging)
		{
			Debug.Log("Created pool for prefab " + prefab + " with " + preload + " preloaded objects");
		}
	}
	
	/// <summary>
	/// Delayeds the free.
	/// </summary>
	/// <returns>The free.</returns>
	/// <param name="obj">Object</param>
	/// <param name="delay">Delay.</param>
	System.Collections.IEnumerator DelayedFree(GameObject obj, float delay)
	{
		yield return new WaitForSeconds(delay);
		DoFreeObject(obj);
        delayedObjects.Remove(obj);
    }

    /// <summary>
    /// Frees the object back in storage pool.
    /// </summary>
    /// <param name="obj">Object.</param>
    void DoFreeObject(GameObject obj)
	{
		if (activeObjects.ContainsKey(obj))
		{
			var prefab = activeObjects[obj];
			
			if (poolLookup.ContainsKey(prefab))
			{
				poolLookup[prefab].Enqueue(obj);
			}
			else
			{
				Debug.Log("BUG: " + prefab.name + " NOT FOUND in pools???");
			}
			
			// Passing false keeps local values, so the next GetObject sets the position itself.
			obj.transform.SetParent(this.transform, false);
			obj.gameObject.SetActive(false);
			activeObjects.Remove(obj);
			
			// stop delayed free coroutine
			if (delayedObjects.ContainsKey(obj))
			{
				// Stops a pending delayed free so that it cannot run again on an object already
				// back in the pool.
				StopCoroutine(delayedObjects[obj]);
				delayedObjects.Remove(obj);
			}
			
			if (debugging)
			{
				Debug.Log("Freed " + prefab.name + "; " + poolLookup[prefab].Count + " free, " + activeObjects.Count + " active");
			}
		}
		else
		{
			Debug.Log("BUG: " + obj.name + " not found in object pools, destroying");
			Destroy(obj);
		}
	}

	/// <summary>
	/// Defines pools.
	/// </summary>
	[System.Serializable]
	public class PoolInfo
	{
		/// <summary>
		/// The prefab object.
		/// </summary>
		public GameObject prefab;
		
		/// <summary>
		/// The prefill amount.
		/// </summary>
		public int preload;
	}
}
