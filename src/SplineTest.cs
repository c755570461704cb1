/*
 * Test component that runs in edit mode, builds a fixed four-point Catmull-Rom spline when
 * enabled, and draws it as gizmo line segments sampled every step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    [ExecuteInEditMode]
    public class SplineTest : MonoBehaviour
    {
        [Range(.01f, .15f)]
        public float step;

        public bool loop;

        CatmullRomSpline _spline;

        private void OnEnable()
        {
            List<Vector2> points = new List<Vector2>();

            points.Add(new Vector2(0, 0));
            points.Add(new Vector2(1, 1));
            points.Add(new Vector2(3, -2));
            points.Add(new Vector2(2, -4));

            // loop is read only here, so a change takes effect after the component is re-enabled.
            _spline = new CatmullRomSpline(points, loop);
        }

        private void OnDrawGizmos()
        {
            if (_spline == null)
            {
                return;
            }

            // Guards the sampling loop below, which would never advance with a zero step.
            if (step < .01f)
            {
                step = .01f;
            }

            for (float t = step; t < 1f; t += step)
            {
                Gizmos.DrawLine(_spline.GetPoint(t - step), _spline.GetPoint(t));
            }
        }
    }
}
