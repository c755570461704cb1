using UnityEngine;

namespace Derelicts
{
	public class PlatformManager : MonoBehaviour {

	    // Use this for initialization
	    private void Awake() {
	        // Attaches Steam integration to this object when it wakes.
	        gameObject.AddComponent<SteamManager>();
	    }
	}
}
