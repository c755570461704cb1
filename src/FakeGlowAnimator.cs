/*
 * Makes a UI Image flicker by driving its alpha with Perlin noise over time, while keeping the RGB
 * it had at Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class FakeGlowAnimator : MonoBehaviour
    {
        public float timeMultiplier;

        private Image _image;
        private Color _color;
        
        // Use this for initialization
        void Awake()
        {
            _image = GetComponent<Image>();
            _color = _image.color;
        }
	
        // Update is called once per frame
        void Update()
        {
            // Perlin noise gives a smooth value of roughly 0 to 1; timeMultiplier sets how fast it
            // changes.
            _image.color = new Color(_color.r, _color.g, _color.b, Mathf.PerlinNoise(Time.time * timeMultiplier, 0));
        }
    }
}
