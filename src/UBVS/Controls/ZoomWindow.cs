/*
 * Collects the two corner points of a mouse zoom and turns them into a normalized rectangle.
 * Points fill first then second, a third throws InvalidOperationException, and ClearPoints starts
 * over.
 */
using System;
using System.Drawing;

namespace UBVS.Controls
{
	/// <summary>
	/// Logic for zooming with the mouse in the viewer.
	/// </summary>
	class ZoomWindow
	{
		Point? firstPoint = null;
		Point? secondPoint = null;

		/// <summary>
		/// Reading Value on an unset point throws, so check HasFirstPoint first; the parameterless
		/// GetRectangle needs both points.
		/// </summary>
		public Point FirstPoint => firstPoint.Value;
		public bool HasFirstPoint => firstPoint.HasValue;

		public Point SecondPoint => secondPoint.Value;
		public bool HasSecondPoint => secondPoint.HasValue;

		public int PointCount
		{
			get
			{
				if (!HasFirstPoint)
					return 0;
				else if (!HasSecondPoint)
					return 1;
				else
					return 2;
			}
		}

		public Rectangle GetRectangle()
		{
			return GetRectangle(SecondPoint);
		}

		public Rectangle GetRectangle(Point somePoint)
		{
			// Works for a drag in any direction: first (50,80) and other (20,100) give x 20, y 80,
			// width 30, height 20.
			return new Rectangle(
				Math.Min(FirstPoint.X, somePoint.X),
				Math.Min(FirstPoint.Y, somePoint.Y),
				Math.Abs(FirstPoint.X - somePoint.X),
				Math.Abs(FirstPoint.Y - somePoint.Y)
			);
		}

		public void AddPoint(Point point)
		{
			if (!HasFirstPoint)
				firstPoint = point;
			else if (!HasSecondPoint)
				secondPoint = point;
			else
				throw new InvalidOperationException();
		}

		public void ClearPoints()
		{
			firstPoint = null;
			secondPoint = null;
		}
	}
}
