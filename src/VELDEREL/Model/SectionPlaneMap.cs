/*
 * Keeps one pair of section planes for each combination of stock, section plane view and
 * normal-inversion setting, and builds each pair from the view and a mesh center.
 * CreateSectionPlanesIfNotExistOrUpdateShift must run before GetSectionPlanes for the same stock
 * and settings, because the getter only reads the map. Both methods build the key from custom
 * settings read at call time, so changing the view or the inversion setting addresses a different
 * entry. A second dictionary remembers the center each pair was built from, and the pair is
 * rebuilt when a different center arrives.
 */
using System.Collections.Generic;
using System.Drawing;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS;
using UBVS.Model;

namespace VELDEREL.Model
{
	/// <summary>
	/// Map with unique section plane pair per stock, section plane view and normal direction combination.<br/>
	/// Calling <see cref="CreateSectionPlanesIfNotExistOrUpdateShift(StockId,Vectorf)"/>
	/// creates the pair if it does not exist, or re-creates it if the given initial mesh
	/// center differs from the cached one, which itself is updated with the last center.
	/// </summary>
	public class SectionPlaneMap : ISectionPlaneMap
	{
		private readonly DataProvider dataProvider;
		private readonly Dictionary<PlaneKey, PlanePair> planePairMap = new Dictionary<PlaneKey, PlanePair>();
		/// <summary>
		/// Holds the center each planePairMap entry was built from; both dictionaries are written
		/// together, so a key in one is also a key in the other.
		/// </summary>
		private readonly Dictionary<PlaneKey, Vectorf> initialMeshCenterCache = new Dictionary<PlaneKey, Vectorf>();

		public SectionPlaneMap(DataProvider dataProvider)
		{
			this.dataProvider = dataProvider;
		}

		public void CreateSectionPlanesIfNotExistOrUpdateShift(StockId stockId, Vectorf initialMeshCenter)
		{
			var key = CreatePlaneKey(stockId);
			// Re-create the section planes if they do not exist or if the initial mesh center has changed
			if (!planePairMap.ContainsKey(key) || (!initialMeshCenterCache[key].Equals(initialMeshCenter))) {
				planePairMap[key] = CreateSectionPlanePair(key, initialMeshCenter);
				initialMeshCenterCache[key] = initialMeshCenter;
			}
		}

		public PlanePair GetSectionPlanes(StockId stockId)
		{
			var key = CreatePlaneKey(stockId);
			// Throws KeyNotFoundException if no pair was created for this stock under the current
			// settings.
			return planePairMap[key];
		}

		private PlaneKey CreatePlaneKey(StockId stockId)
		{
			var customSettings = WelrivikUtil.GetCustomSettings(dataProvider);
			return new PlaneKey
			{
				StockId = stockId,
				SectionPlaneView = customSettings.SectionPlaneView,
				IsNormalInverted = customSettings.IsSectionPlaneNormalReversed
			};
		}

		private PlanePair CreateSectionPlanePair(PlaneKey key, Vectorf localMeshCenter)
		{
			Vectorf normal;
			Vectorf uVector;
			#region MeshModel flavour
			// The startup flavour picks the axis convention: View0To90, for example, gives normal
			// (0,1,0) and u (0,0,1) here, but normal (0,0,-1) and u (0,1,0) in the other branch.
			if (WelrivikUtil.GetWelrivikStartupInfo(dataProvider).IOFFlavour)
			{
				switch (key.SectionPlaneView)
				{
					case SectionPlaneView.ViewOff:
						normal = new Vectorf();
						uVector = new Vectorf();
						break;

					case SectionPlaneView.View0To90:
						normal = new Vectorf(0, 1, 0);
						uVector = new Vectorf(0, 0, 1);
						break;
					case SectionPlaneView.View90To180:
						normal = new Vectorf(0, -1, 0);
						uVector = new Vectorf(0, 0, 1);
						break;
					case SectionPlaneView.View180To270:
						normal = new Vectorf(0, -1, 0);
						uVector = new Vectorf(0, 0, -1);
						break;
					case SectionPlaneView.View270To360:
						normal = new Vectorf(0, 1, 0);
						uVector = new Vectorf(0, 0, -1);
						break;
					case SectionPlaneView.ViewXYPlane:
						normal = Vectorf.UnitZ;
						uVector = new Vectorf();
						break;
					case SectionPlaneView.ViewYZPlane:
						normal = Vectorf.UnitX;
						uVector = new Vectorf();
						break;
					case SectionPlaneView.ViewZXPlane:
						normal = Vectorf.UnitY;
						uVector = new Vectorf();
						break;
					default:
						throw new System.InvalidOperationException();
				}
			}
			#endregion
			#region Simulation flavour
			else
			{
				switch (key.SectionPlaneView)
				{
					case SectionPlaneView.ViewOff:
						normal = new Vectorf();
						uVector = new Vectorf();
						break;

					case SectionPlaneView.View0To90:
						normal = new Vectorf(0, 0, -1);
						uVector = new Vectorf(0, 1, 0);
						break;
					case SectionPlaneView.View90To180:
						normal = new Vectorf(0, 0, 1);
						uVector = new Vectorf(0, 1, 0);
						break;
					case SectionPlaneView.View180To270:
						normal = new Vectorf(0, 0, 1);
						uVector = new Vectorf(0, -1, 0);
						break;
					case SectionPlaneView.View270To360:
						normal = new Vectorf(0, 0, -1);
						uVector = new Vectorf(0, -1, 0);
						break;
					case SectionPlaneView.ViewXYPlane:
						normal = Vectorf.UnitY;
						uVector = new Vectorf();
						break;
					case SectionPlaneView.ViewYZPlane:
						normal = Vectorf.UnitX;
						uVector = new Vectorf();
						break;
					case SectionPlaneView.ViewZXPlane:
						normal = -Vectorf.UnitZ;
						uVector = new Vectorf();
						break;
					default:
						throw new System.InvalidOperationException();
				}
			}
			#endregion
			// Inversion applies only to the three axis-plane views, and the quadrant views ignore
			// IsNormalInverted. Negating the zero u vector leaves it zero, so the second plane
			// stays inactive.
			if (key.SectionPlaneView == SectionPlaneView.ViewXYPlane ||
				key.SectionPlaneView == SectionPlaneView.ViewYZPlane ||
				key.SectionPlaneView == SectionPlaneView.ViewZXPlane) {
				if (key.IsNormalInverted) {
					normal = -normal;
					uVector = -uVector;
				}
			}
			// A zero vector marks a plane as inactive. The flag is read before the zero is
			// replaced with UnitX, which keeps the divisions below from using a zero length.
			var isActive = !normal.Equals(new Vectorf());
			var horizontalActive = !uVector.Equals(new Vectorf());
			if (!isActive) {
				normal = Vectorf.UnitX;
			}
			if (!horizontalActive) {
				uVector = Vectorf.UnitX;
			}
			// Each shift is the mesh center multiplied by the direction and divided by that
			// direction's length. An inactive plane still gets a shift, computed against UnitX.
			var shift = localMeshCenter*normal/normal.Length;
			var horizontalShift = localMeshCenter*uVector/uVector.Length;
			var systemVars = WelrivikUtil.GetSimulationSettings(dataProvider);
			// A missing color falls back to transparent, and both planes of the pair share it.
			var drawingColor =
				(DrawingColorWrapper)
					(systemVars.RenderingSettings.SectionPlaneColor ?? Color.Transparent);
			return new PlanePair(
				new SectionPlaneDefinition(normal, shift, isActive, drawingColor),
				new SectionPlaneDefinition(uVector, horizontalShift, horizontalActive, drawingColor));
		}
	}
}
