using System;
using System.Collections.Generic;
using MeldeRix;


namespace UBVS.Model
{
	// IVerifyToolpathInfo is an extension of IToolpathInfo.
	// Extra data is needed in the case of verify operations ( times and ranges ) or if simply more information is needed about the current 
	// MC op ( eg is there material to cut ? )

	public interface IVerifyToolpathInfo : IToolpathInfo
	{
		#region opInfo
		bool ContainsMoveWithZeroFeedLength { get; } // used for the green circle in the viewer
		bool ContainsAnyToolContactPoint { get; }			  // used for the control's tool representation (hide in rapid)
		#endregion

		#region Statistics
		// ranges are used for the 3D reachability in the viewer as well as the calculator
		// times are used in the calculator and gcode view control for eg
		List<Double> OpRapidLength { get; }
		/// <summary>
		/// The lists hold one entry per operation, so lengths and times are indexed the same way.
		/// </summary>
		List<TimeSpan> OpRapidTime { get; }
		List<Double> OpFeedLength { get; }
		List<TimeSpan> OpFeedTime { get; }
		#endregion
	}
}
