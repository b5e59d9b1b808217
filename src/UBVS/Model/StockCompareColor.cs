#region Using Directives

using System;
using System.Windows.Media;
using System.Xml.Serialization;
using MeldeRix;

#endregion

namespace UBVS.Model
{
	/// <summary>
	/// Pairs an end value with a color for the stock compare color scale
	/// </summary>
	[Serializable]
	[XmlType("StockCompareGridItem")]
    [StopReflectionAndCloneUsingSerializazionAttribute(false)]
	public class StockCompareColor
	{
		public float EndValue;
		public MediaColorWrapper col;

		#region constructors
		/// <summary>
		/// Parameterless constructor required by XmlSerializer. It leaves col unset.
		/// </summary>
		public StockCompareColor() { }
		public StockCompareColor(float startValue, Color color)
		{
			// The value given as startValue is stored as EndValue.
			EndValue = startValue;
			col = (MediaColorWrapper)color;
		}
		#endregion

	    #region Object overrides
	    ///<summary>
		/// determines whether the specified object is equal
		/// to this instance
		///</summary>
		///<param name="obj">the object to test</param>
		public override bool Equals(Object obj)
		{
			StockCompareColor other = obj as StockCompareColor;
			if
			(
				other == null
			)
			{
				return false;
			}
			else
			{
				// float.Equals treats NaN as equal to NaN, so two entries with NaN end values and
				// equal colors compare equal.
				return
					(
						EndValue.Equals(other.EndValue) &&
						col.Equals(other.col)
					);
			}
		}
		///<summary>
		/// Returns HashCode for this type
		///</summary>
		public override int GetHashCode()
		{
			// Uses the same two fields as Equals, so equal entries always hash the same.
			return
			(
				EndValue.GetHashCode() ^
				col.GetHashCode()
			);
		}
		#endregion

    }
}
