/*
 * Samples a uniform Catmull-Rom curve through 2D control points, either as a stepped polyline
 * (GetPoints through AddSegment) or at one normalized position (GetPoint). Both evaluate the same
 * cubic on four neighbouring points, which meets the second point at local t 0 and the third at t
 * 1. ClampPointIndex supplies the neighbours past either end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	public class CatmullRomSpline
	{
		private List<Vector2> _points;

		private List<Vector2> _initialPoints;
		
		private bool _isLoop;
		
		public List<Vector2> Points => _initialPoints;

		public CatmullRomSpline(List<Vector2> points, bool loop = false)
		{
			_isLoop = loop;
			_initialPoints = points;
			_points = new List<Vector2>();
			// _points is a separate list filled from the caller's, so Points hands back the
			// caller's list while sampling uses this copy.
			_points.AddRange(points);
		}
		
		public List<Vector2> GetPoints(float subdivisions)
		{
			var result = new List<Vector2>();

			// Add segments in between
			for (int i = 0; i < _points.Count; i++)
			{
				AddSegment(result, i, subdivisions);
			}

			// Add in the last point
			if (_isLoop)
			{
				result.Add(_points[0]);
			}
			
			return result;
		}

		private void AddSegment(List<Vector2> result, int index, float subdivisions)
		{
			var p0 = _points[ClampPointIndex(index - 1)];
			var p1 = _points[ClampPointIndex(index)];
			var p2 = _points[ClampPointIndex(index + 1)];
			var p3 = _points[ClampPointIndex(index + 2)];

			var step = 1.0f / subdivisions;
			// Emits samples from t = 0 up to but not including 1, so the next span's first sample
			// isn't repeated; 4 subdivisions give t 0, 0.25, 0.5 and 0.75.
			for (var i = 0; i < subdivisions; i++)
			{
				var t = i * step;
				var a = 2f * p1;
				var b = p2 - p0;
				var c = 2f * p0 - 5f * p1 + 4f * p2 - p3;
				var d = -p0 + 3f * p1 - 3f * p2 + p3;

				var pos = 0.5f * (a + b * t + c * t * t + d * t * t * t);
				
				result.Add(pos);
			}
		}

		public Vector2 GetPoint(float t)
		{
			t = Mathf.Clamp01(t);

			int index = Mathf.FloorToInt(t * _points.Count);
			if (index == _points.Count)
			{
				// t = 1 gives index Count; stepping back makes it the last span evaluated at local
				// t 1.
				--index;
			}

			var p0 = _points[ClampPointIndex(index - 1)];
			var p1 = _points[ClampPointIndex(index)];
			var p2 = _points[ClampPointIndex(index + 1)];
			var p3 = _points[ClampPointIndex(index + 2)];

			// Maps t to a local parameter of 0 to 1 over the span. With 4 points
			// and t = 0.3, index 1 and t2 = 0.2.
			var t2 = (t - index * (1.0f / _points.Count)) / (1.0f / _points.Count);
			var a = 2f * p1;
			var b = p2 - p0;
			var c = 2f * p0 - 5f * p1 + 4f * p2 - p3;
			var d = -p0 + 3f * p1 - 3f * p2 + p3;

			return 0.5f * (a + b * t2 + c * t2 * t2 + d * t2 * t2 * t2);
		}

		private int ClampPointIndex(int index)
		{
			// With 4 points a loop maps -1 to 3, 4 to 0 and 5 to 1; an open curve maps -1 to 0 and
			// both 4 and 5 to 3.
			if (index < 0)
			{
				index = _isLoop ? _points.Count - 1 : 0;
			}
			else if (index > _points.Count)
			{
				index = _isLoop ? 1 : _points.Count - 1;
			}
			else if (index > _points.Count - 1)
			{
				index = _isLoop ? 0 : _points.Count - 1;
			}

			return index;
		}
	}
}
